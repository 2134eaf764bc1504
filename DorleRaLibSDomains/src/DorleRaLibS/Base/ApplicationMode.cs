/*
 * Lists three application modes, each also reachable under a second alias name.
 */
namespace DorleRaLibS.Base
{
  public enum ApplicationMode { Desktop, ClientServerLocal, ClientServer, Integrated = Desktop, Standalone = ClientServerLocal, Client = ClientServer}
}
