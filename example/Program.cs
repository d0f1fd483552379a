// The example plays the game's part: it starts Mace, builds a floor, the player, the mace and two
// enemies, then smashes the first enemy from each height given in metres.
using System.Globalization;
using System.Linq;
using Mace.Example;

var heights = args.Length > 0
    ? args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray()
    : new[] { 2f, 5f, 7f, 10f };

MaceScene.StartPlugin();
MaceScene.Setting("Debug", "DetailedHitLogging", false).Value = true;
var scene = MaceScene.Build();
var sounds = new (string Name, Sound Sound)[]
{
    ("crit", scene.Mace.critSound), ("air", scene.Mace.airHitSound),
    ("ground", scene.Mace.smashGroundSound), ("heavy ground", scene.Mace.smashGroundHeavySound),
};

foreach (var height in heights)
{
    var target = scene.Enemies[0];
    int healthBefore = target.Health.healthCurrent;
    float batteryBefore = scene.Battery.batteryLife;
    var playsBefore = sounds.Select(s => s.Sound.playCount).ToArray();

    scene.Lift(height);
    scene.SetState(ItemMelee.State.Swinging);
    scene.Hit(target);

    var played = sounds.Where((s, i) => s.Sound.playCount > playsBefore[i]).Select(s => s.Name);
    var stuns = string.Join(", ", scene.Enemies.Select(e => $"{e.name} {e.StateStunned.stunTimer:F1}s"));
    System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
        "{0:F1} m: health {1} -> {2}, stun {3}, battery {4:F1} -> {5:F1}, sounds: {6}",
        height, healthBefore, target.Health.healthCurrent, stuns, batteryBefore, scene.Battery.batteryLife,
        string.Join(", ", played.DefaultIfEmpty("none"))));

    scene.Land();
    scene.SetState(ItemMelee.State.Idle);
    // Past the swing's grace and the landing's, and long enough for every stun to wear off.
    scene.Frame(6f);
}
