// Stand-in for the game client, which is not part of this project: the launcher's Play starts it in client/.
// It prints the version installed there and writes it to started.txt, so that a Play can be seen.
var version = File.ReadAllText("version.txt").Trim();
Console.WriteLine($"Pixel Realm client {version}");
File.WriteAllText("started.txt", version);
