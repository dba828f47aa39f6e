// Stand-in for the Android device: the program's start. It starts the app, prints the screen,
// then reads one command a line from stdin and prints the screen after each (see HostApp).
using System;

namespace Host
{
	static class Program
	{
		static void Main()
		{
			HostApp.Start();
			Console.Write(HostApp.Screen());
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "quit")
					break;
				Console.WriteLine("----");
				Console.Write(HostApp.Do(line));
			}
			HostApp.Quit();
		}
	}
}
