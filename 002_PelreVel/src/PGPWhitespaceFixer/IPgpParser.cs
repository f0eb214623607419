/*
 * Declares a parse method that takes raw string data and a PgpBlock.
 */
namespace PGPWhitespaceFixer {
    public interface IPgpParser {
        bool Parse( string sRawData, PgpBlock block );
    }
}
