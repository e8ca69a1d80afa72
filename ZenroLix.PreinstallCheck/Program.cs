/*
 * Returns Evaluator's result for the first argument as the exit code.
 */
using System;

namespace ZenroLix.PreinstallCheck
{
	internal class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			return new Evaluator().Evaluate(args[0]);
		}
	}
}
