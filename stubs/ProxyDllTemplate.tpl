// Stand-in for the host CAD program's proxy template: each method only names itself, so a run
// shows which proxy answered.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
	public class %SubassemblyClassName_Proxy%
	{
		public void Draw()
		{
			Say("Draw");
		}

		public void GetLogicalNames()
		{
			Say("GetLogicalNames");
		}

		public void GetInputParameters()
		{
			Say("GetInputParameters");
		}

		public void GetOutputParameters()
		{
			Say("GetOutputParameters");
		}

		private static void Say(string method)
		{
			Console.WriteLine(method + " %XamlFileName_Proxy% %Version_Proxy%");
		}
	}
}
