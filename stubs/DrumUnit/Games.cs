// Stand-in for the drum unit (its minigame side): the hidden kits that the drum-game levels load by
// name (not listed with the player's kits). The metronome's song clock is Play.cs's.
using System.Linq;

public partial class DrumUnit
{
  // The hidden kits, in the text form of drumkits/ (Kit.cs): a practice kit for the speed and
  // sticking games (kick, snare, hi-hats with their pedal), five lane drums for the zombies, five
  // pipe drums for whack-a-mole, and eight xylophone keys.
  static readonly string[][] s_hidden_kits =
  {
    new[] { "hidden_wfd.a2k", "KICK1 0.1 0 0.35 0 0 0", "SNARE1 -0.1 0.65 0.3 10 0 0", "HIHATS -0.45 0.9 0.35 0 0 0 -0.3 0 0.25 0 0 0" },
    new[] { "hidden_zbs.a2k" }.Concat(Enumerable.Range(0, 5).Select(i => "CUSTOM_HAND " + (-0.4 + i * 0.2).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " 0.7 0.4 10 0 0")).ToArray(),
    new[] { "hidden_wam.a2k" }.Concat(Enumerable.Range(0, 5).Select(i => "CUSTOM_HAND " + (-0.4 + i * 0.2).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " 0.6 0.35 0 0 0")).ToArray(),
    new[] { "hidden_xylo.a2k" }.Concat(Enumerable.Range(0, 8).Select(i => "CUSTOM_HAND " + (-0.35 + i * 0.1).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " 0.7 0.3 0 0 0")).ToArray(),
  };

  (string a2s_name, KitPiece[] pieces)? HiddenKit(string name)
  {
    var kit = s_hidden_kits.FirstOrDefault(k => k[0] == name);
    return kit == null ? ((string, KitPiece[])?)null : ("", kit.Skip(1).Select(ReadPiece).ToArray());
  }
}
