/*
 * Plain data holder pairing a DeviceId with a QueryId, both freely settable strings.
 */
namespace AldeLin.Synchronization
{
  public class ClientInfo
  {
    public string DeviceId { get; set; }

    public string QueryId { get; set; }
  }
}
