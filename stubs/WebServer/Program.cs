// Stand-in for the web hosts the game calls (the leaderboard server and the firmware downloads): a
// plain HTTP server on 127.0.0.1 that serves until it is killed.
using System.Threading;

public static class Program
{
  public static void Main()
  {
    WebServer.FromEnvironment().Start();
    Thread.Sleep(Timeout.Infinite);
  }
}
