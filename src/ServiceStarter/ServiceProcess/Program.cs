/*
 * Runs a Windows service that launches the program named by its first argument, passing the
 * remaining arguments joined by spaces, and restarts it each time it exits. Main hands the
 * arguments to Service, whose OnStart runs the restart loop on a background task. OnStop sets a
 * shared flag and kills the current process so that the loop ends. An exception from the loop is
 * written to ServerLog.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ServiceStarter
{
	public static class Program
	{
		private static void Do( string[] args )
		{
			var location = AppDomain.CurrentDomain.BaseDirectory;

			var fileName = args[0];
			string fileArgs = null;

			if ( args.Length > 1 )
				fileArgs = string.Join( " ", args.Skip( 1 ).ToArray() );

			var process = new Process()
			{
				StartInfo =
				{
					FileName = fileName,
				},
			};

			if ( fileArgs != null )
				process.StartInfo.Arguments = fileArgs;

			try
			{
				process.Start();
			}
			catch ( Exception exp )
			{
				File.WriteAllText( $"{location}\\ServerLog.txt", exp.Message );
			}
		}

		private static void Main( string[] args )
		{
			if ( args.Length == 0 )
				return;

			ServiceBase[] servicesToRun =
			{
				new Service( args ),
			};
			ServiceBase.Run( servicesToRun );
		}

		public class Service : ServiceBase
		{
			public static string[] Args;
			private static bool StopServer = false;
			private static Process Process;

			public Service( string[] args ) => Args = args;

			private static void StartPhp()
			{
				var location = Path.GetDirectoryName( Assembly.GetEntryAssembly().Location );

				var fileName = Args[0];
				string fileArgs = null;

				if ( Args.Length > 1 )
				{
					fileArgs = string.Join( " ", Args.Skip( 1 ).ToArray() );
					// Both the arguments and the file name have "%cd%" replaced with the entry
					// assembly's directory.
					fileArgs = fileArgs.Replace( "%cd%", location );
				}

				fileName = fileName.Replace( "%cd%", location );

				Process = new Process()
				{
					StartInfo =
					{
						FileName = fileName,
					},
				};

				if ( fileArgs != null )
					Process.StartInfo.Arguments = fileArgs;

				try
				{
					// The flag is read only after the process exits, so OnStop must also kill the
					// running process.
					while ( !StopServer )
					{
						Process.Start();
						Process.WaitForExit();
					}
				}
				catch ( Exception exp )
				{
					File.WriteAllText( $"{location}\\ServerLog.txt", exp.Message );
				}
			}

			/// <summary>
			/// Running the loop on a task lets OnStart return instead of blocking in WaitForExit.
			/// </summary>
			protected override void OnStart( string[] args )
				=> Task.Factory.StartNew( () => StartPhp() );

			protected override void OnStop()
			{
				StopServer = true;
				Process.Kill();
			}
		}
	}
}
