/*
 * Holds a scanned code and whether the scan succeeded.
 */
namespace Fennorix
{
    public class ScanResult
    {
        public string Code { get; set; }
        public bool Success { get; set; } 
    }

    
}
