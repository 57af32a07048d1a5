/*
 * Settable holder for an email's subject, body text and recipient address.
 */
namespace CalsaNiaPrototypes
{
  public class EmailEventArgs
  {
    public string Subject { get; set; }
    public string MessageBody { get; set; }
    public string ToAddress { get; set; }
  }
}
