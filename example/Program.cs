// The example host: starts the game's part, then reads one command a line until quit or the end of input.
var host = new Example.Host();
host.Start();
string line;
while ((line = System.Console.ReadLine()) != null && host.Run(line)) { }
