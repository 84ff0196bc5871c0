/*
 * Drives one FormMain from standard input. Each line is a public method name and its arguments,
 * joined by ';'. The reply is '= ' with the result (empty for void) or '! ' with the error's first
 * line.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace ParkApp_demo
{
	// The parking program's part: one FormMain, then one PID_ call a line of standard input, "PID_Name;arg;arg...".
	class Program
	{
		static void Main()
		{
			FormMain form = new FormMain();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] parts = line.Split(';');
				try
				{
					MethodInfo method = typeof(FormMain).GetMethod(parts[0]) ?? throw new MissingMethodException("FormMain", parts[0]);
					ParameterInfo[] parameters = method.GetParameters();
					object[] args = new object[parameters.Length];
					for (int i = 0; i < args.Length; i++)
					{
						// The invariant culture reads '2.50' with a dot. Too few parts throw and
						// print an error, and extra parts are ignored.
						args[i] = Convert.ChangeType(parts[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture);
					}
					Console.WriteLine("= " + Convert.ToString(method.Invoke(form, args), CultureInfo.InvariantCulture));
				}
				catch (Exception ex)
				{
					// Reflection wraps the method's own exception, so it is unwrapped to print
					// FormMain's message.
					Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
					Console.WriteLine("! " + error.Message.Split('\n')[0]);
				}
			}
		}
	}
}
