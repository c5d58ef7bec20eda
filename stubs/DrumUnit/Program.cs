// Stand-in for the drum unit: a plain console program on 127.0.0.1 that speaks the unit's side of
// the protocol. It plays no sound and tracks nothing; hits are typed on standard input.
using System;
using System.Threading;

public static class Program
{
  public static void Main()
  {
    var unit = DrumUnit.FromEnvironment();
    unit.Start();

    string line;
    while ((line = Console.ReadLine()) != null)
    {
      if (!unit.Command(line))
      {
        unit.Stop();
        return;
      }
    }

    // Stdin closed (e.g. started in the background): keep serving until killed.
    Thread.Sleep(Timeout.Infinite);
  }
}
