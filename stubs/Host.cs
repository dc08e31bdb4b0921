// Stand-in for the host CAD program: loads the subassembly named by the first argument and calls
// the methods named by the others, in order, as the host does.
using System;
using System.Reflection;

namespace Host
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			Assembly subassembly = Assembly.LoadFrom(args[0]);
			// The class is internal, so it is created through reflection
			object instance = Activator.CreateInstance(subassembly.GetType("Subassembly.Entwässerungsrinne", true), true);
			for (int i = 1; i < args.Length; i++)
				instance.GetType().GetMethod(args[i]).Invoke(instance, null);
		}
	}
}
