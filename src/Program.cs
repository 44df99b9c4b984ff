/*
 * Runs the Windows Forms message loop with the example form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace JalteNor
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new HiResExamples());
		}
	}
}
