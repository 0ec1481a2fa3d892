/*
 * Holds guest counts: total, admitted and discharged.
 */
namespace Fennorix
{
	public class Stats
	{
		public int Total { get; set; }
		public int TotalAdmitted { get; set; }
		public int TotalDischarged { get; set; }
		
		public Stats ()
		{
		}
	}
}
