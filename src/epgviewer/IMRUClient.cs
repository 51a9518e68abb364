/*
 * Declares a single-method contract for implementers that open a file named by a string.
 */
namespace epgviewer {
    public interface IMRUClient {
                void OpenMRUFile( string File );
    }
}
