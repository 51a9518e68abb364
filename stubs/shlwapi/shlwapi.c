// Stand-in for Windows' shlwapi.dll, built as libshlwapi.so for Mono's DllImport.
// Holds the one member MRUManager calls: PathCompactPathEx, fitting a path into cchMax
// characters (the terminating null counted) by putting "..." in place of the leading folders.
#include <string.h>

int PathCompactPathEx( char *pszOut, const char *pszSrc, unsigned int cchMax, unsigned int dwFlags )
{
	size_t len, keep;
	const char *name, *slash;

	if( pszOut == NULL || pszSrc == NULL || cchMax < 4 )
		return 0;
	len = strlen( pszSrc );
	if( len < cchMax )
	{
		// fits as it is
		memcpy( pszOut, pszSrc, len + 1 );
		return 1;
	}
	// the file name and the separator before it
	name = strrchr( pszSrc, '\\' );
	slash = strrchr( pszSrc, '/' );
	if( slash != NULL && ( name == NULL || slash > name ) )
		name = slash;
	if( name != NULL && strlen( name ) + 3 < cchMax )
	{
		// "..." in place of the leading folders
		memcpy( pszOut, "...", 3 );
		strcpy( pszOut + 3, name );
		return 1;
	}
	// the file name alone is too long: cut it and end in "..."
	name = name != NULL ? name + 1 : pszSrc;
	keep = cchMax - 4;
	memcpy( pszOut, name, keep );
	strcpy( pszOut + keep, "..." );
	return 1;
}
