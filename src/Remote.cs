/*
 * Data holders: ServiceState is the loaded session, checked against the owner by RunId, and
 * LocalStatus is a status snapshot carrying seat, expiry and reboot.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DormeZo {
  public sealed class ServiceState {
    public Ticket Ticket;
    public string Token, Secret, OwnerSid, RunId, Peer;
    public bool Started;
  }

  public sealed class LocalStatus {
    public string Name, State, Message, Presentation;
    public int Seat;
    public long Expires;
    public bool Reboot;
  }
}
