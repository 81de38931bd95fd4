using System;
using System.CodeDom.Compiler;
using System.IO;
using ForeignMigratorCore.Logger;
using Microsoft.CSharp;

namespace ForeignMigratorCore.Tests
{
	/// <summary>Memory writers added once for all tests; each test reads what it logged.</summary>
	static class Logs
	{
		public static readonly TraceMemoryLogWriter Trace = (TraceMemoryLogWriter)Logger.Logger.AddLogWriter(new TraceMemoryLogWriter("tests-trace"));
		public static readonly AdminMemoryLogWriter Admin = (AdminMemoryLogWriter)Logger.Logger.AddLogWriter(new AdminMemoryLogWriter("tests-admin"));

		public static string[] Messages(MemoryLogWriter writer, LogLevel level)
		{
			return Array.ConvertAll(writer.Select((byte)level, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)), d => d.Message);
		}
	}

	static class Temp
	{
		public static string NewDirectory()
		{
			string dir = Path.Combine(Path.GetTempPath(), "fmc-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	static class Isolated
	{
		/// <summary>Runs a callback in a new application domain, so that the library's static state starts fresh.
		/// Values go in as the domain's data (name, value, ...) and come back through Return.</summary>
		public static object[] Run(CrossAppDomainDelegate callback, params object[] data)
		{
			AppDomain domain = AppDomain.CreateDomain("isolated", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				for (int i = 0; i < data.Length; i += 2)
					domain.SetData((string)data[i], data[i + 1]);
				domain.DoCallBack(callback);
				return (object[])domain.GetData("result");
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		public static string Data(string name)
		{
			return (string)AppDomain.CurrentDomain.GetData(name);
		}

		public static void Return(params object[] values)
		{
			AppDomain.CurrentDomain.SetData("result", values);
		}
	}

	static class Plugins
	{
		/// <summary>Compiles C# source into an assembly that references the library.</summary>
		public static string Compile(string path, string source)
		{
			CompilerParameters parameters = new CompilerParameters(new[] { typeof(FileUtils).Assembly.Location }, path);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
			if (results.Errors.HasErrors)
				throw new InvalidOperationException(results.Errors[0].ToString());
			return path;
		}
	}
}
