/*
 * Pairs one email address with one file path for queuing.
 */
namespace WelneMex
{
  public class EmailQueueItem
  {
    public string Email { get; set; }
    public string File { get; set; }
  }
}
