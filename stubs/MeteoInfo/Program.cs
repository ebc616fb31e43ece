// Stand-in for the weather archive site old.meteoinfo.ru, which cannot be reached here. It serves
// the observations of a data file as archive pages that MeteoDataDownload reads. Start it as
// "dotnet run --project stubs/MeteoInfo -- <port> <data file>" and point HTTP_PROXY at the port.
// Data rows: region;station;yyyy;MM;dd;HH;temperature;pressure;wind speed;wind direction;minimum
// temperature;maximum temperature.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MeteoInfo
{
    class Program
    {
        static readonly string[] labels = { "Температура воздуха", "Атмосферное давление на уровне станции", "Скорость ветра", "Направление ветра", "Минимальная температура", "Максимальная температура" };

        static void Main(string[] args)
        {
            string[][] rows = File.ReadAllLines(args[1], Encoding.UTF8).Select(l => l.Split(';')).Where(r => r.Length == 12).ToArray();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on port " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // /archive-pogoda/russia/<region>/<station>/<yyyy>/<MM>/<dd>/<HH>
                string[] path = context.Request.Url.AbsolutePath.Split('/');
                string[] row = path.Length == 9 && path[1] == "archive-pogoda" && path[2] == "russia"
                    ? rows.FirstOrDefault(r => r.Take(6).SequenceEqual(path.Skip(3)))
                    : null;

                if (row == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    StringBuilder page = new StringBuilder("<html><head><meta charset=utf-8></head><body><table>\n");

                    for (int k = 0; k < labels.Length; k++)
                    {
                        string value = row[6 + k];

                        if (value != "")
                        {
                            // Temperatures are shown in bold.
                            if (k == 0 || k > 3)
                            {
                                value = "<b>" + value + "</b>";
                            }

                            page.Append("<tr><td class=pogodacell>" + labels[k] + "</td><td class=pogodacell>" + value + "</td></tr>\n");
                        }
                    }

                    byte[] body = Encoding.UTF8.GetBytes(page.Append("</table></body></html>").ToString());
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }

                context.Response.Close();
            }
        }
    }
}
