/*
 * Result of one file offer: Paths starts empty, CleanupComplete starts true.
 */
namespace VelvoRo
{
	public class FileOutcome { public FileOffer Offer; public bool Success; public string Reason; public string Folder; public string[] Paths = new string[0]; public bool CleanupComplete = true; }
}
