/*
 * Runs one datasource of this assembly from start to end as the host would. Each step's result
 * goes to standard output, and log and progress events go to standard error, so that standard
 * output carries only data. The exit code is 0 for a full run, 1 for any exception and 2 for too
 * few arguments.
 */
using System;
using System.IO;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015.Example
{
    /// <summary>
    /// Does the host's part for one run of a datasource: initialize, fields, total records, read
    /// portion by portion until FinishedReading, finalize. Usage:
    /// Example &lt;datasource class name&gt; &lt;settings file&gt; [portion]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <datasource class name> <settings file> [portion]");
                return 2;
            }
            try
            {
                // args[0] is a class name relative to the namespace of
                // ExchangeWebservicesDatasource, e.g. ExchangeWebservicesSimpleDatasource. With
                // throwOnError true, an unknown name throws and ends in exit code 1.
                Type datasourceType = typeof(ExchangeWebservicesDatasource).Assembly.GetType(typeof(ExchangeWebservicesDatasource).Namespace + "." + args[0], true);
                IDatasource datasource = (IDatasource)Activator.CreateInstance(datasourceType);
                datasource.Log += (level, message) => Console.Error.WriteLine("[{0}] {1}", level, message);
                datasource.ProgressInfo += (message, current, total) => Console.Error.WriteLine("[Progress] {0} {1}/{2}", message, current, total);
                // A portion that is not an integer throws FormatException, which also gives exit
                // code 1.
                int portion = args.Length > 2 ? int.Parse(args[2]) : 100;

                Console.WriteLine(datasource.Initialize(File.ReadAllText(args[1]), true));
                // StringEnumConverter writes each FieldType as its name, such as String, instead
                // of its number.
                Console.WriteLine(JsonConvert.SerializeObject(datasource.AutoCreateFields(), new StringEnumConverter()));
                Console.WriteLine(datasource.GetTotalRecords());
                datasource.PrepareForRead();
                // The do-while makes ReadNextData run at least once, even if FinishedReading is
                // already true after PrepareForRead.
                do
                {
                    foreach (object record in datasource.ReadNextData(portion))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(record));
                    }
                }
                while (!datasource.FinishedReading);
                datasource.FinalizeDatasource();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: {1}", ex.GetType().FullName, ex.Message);
                return 1;
            }
        }
    }
}
