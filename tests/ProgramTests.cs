using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MeteoDataDownload
{
    // Runs the built program as a user does, in a fresh working directory, against the archive
    // stand-in reached through HTTP_PROXY. Dates are two days back, as the program fetches up to
    // six hours before now.
    public class ProgramTests
    {
        static readonly DateTime day = DateTime.Now.Date.AddDays(-2);

        static string At(int hour)
        {
            return day.AddHours(hour).ToString("yyyy;MM;dd;HH");
        }

        // A header and a row saved at hour 0 of that day, the start of both files.
        static readonly string saved = "Year;Month;Day;Hour;Value\n" + At(0) + ";1,0;750.0;1;0\n";

        static string Page(int hour, string values)
        {
            return "test_region;27612;" + At(hour) + ";" + values + "\n";
        }

        [Fact]
        public void ObservationsAreAppendedEveryThirdHour()
        {
            string data = Page(3, "-1.5;745.3;4;Ю-З;-2.0;-1.0") + Page(6, "-1.0;745.8;2;С-З;;") + Page(9, "0.5;746.1;0;Штиль;;") + Page(12, "2.0;;3;З;;");

            var (output, meteodata, _) = Run(data, saved, saved);

            Assert.Equal(new[] { At(3) + ";-1,5;745.3;4;45", At(6) + ";-1,0;745.8;2;135", At(9) + ";0,5;746.1;0;Штиль", "", "" }, meteodata.Skip(2).Take(5));
            Assert.Contains("Error!", output);
        }

        [Fact]
        public void DailyExtremesAreFetchedAtMinHourAndMaxHourOnly()
        {
            string data = Page(6, "-4.5;745.0;2;З;-5.1;-3.0") + Page(9, "-2.0;745.5;2;З;-4.0;-1.5") + Page(18, "1.2;746.0;3;В;-2.2;2.4") + Page(30, "-3.0;744.0;1;З;;");

            var (_, _, minmax) = Run(data, saved, saved);

            Assert.Equal(new[] { At(6) + ";-5,1", At(18) + ";2,4" }, minmax.Skip(2).Where(l => l != ""));
        }

        [Fact]
        public void ResumeSkipsNullRowsAndEmptyLines()
        {
            string data = Page(3, "-1.5;745.3;4;З;;");

            var (_, meteodata, _) = Run(data, saved + At(3) + ";NULL;;;\n\n", saved);

            Assert.Equal(At(3) + ";-1,5;745.3;4;90", meteodata[4]);
        }

        // Writes the stand-in's data and both CSV files, runs the program with hours 6 and 18, and
        // returns its output followed by the lines of the two files.
        static (string output, string[] meteodata, string[] minmax) Run(string data, string meteodata, string minmax)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string station = "27612", year = day.Year.ToString();
            string meteodataFile = Path.Combine(dir, "meteodata_" + station + "_" + year + ".csv"), minmaxFile = Path.Combine(dir, "minmax_" + station + "_" + year + ".csv");
            File.WriteAllText(Path.Combine(dir, "archive.csv"), data);
            File.WriteAllText(meteodataFile, meteodata);
            File.WriteAllText(minmaxFile, minmax);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();

            string bin = AppContext.BaseDirectory;
            using Process archive = Launch(dir, port, Path.Combine(bin, "MeteoInfo.dll"), port, "archive.csv");
            archive.StandardOutput.ReadLine();

            using Process program = Launch(dir, port, Path.Combine(bin, "MeteoDataDownload.dll"), station, "test_region", year, "6", "18");
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            archive.Kill();

            return (output, File.ReadAllLines(meteodataFile), File.ReadAllLines(minmaxFile));
        }

        static Process Launch(string dir, string port, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", args) { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.Environment["HTTP_PROXY"] = "http://127.0.0.1:" + port;
            return Process.Start(info);
        }
    }
}
