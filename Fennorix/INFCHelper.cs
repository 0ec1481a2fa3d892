/*
 * Contract for NFC tag work: scan, format, write a message, with settable Message and TagId.
 */
namespace Fennorix
{
    public interface INFCHelper
    {
        void Scan();

        string Message { get; set; }
        string TagId { get; set; }

        string FormatTag();

        void WriteTag(string message);
    }
}
