/*
 * Downloads archived weather observations page by page and appends them as semicolon-separated
 * rows to two CSV files named from args[0] and args[2]. Each of the two passes first scans its CSV
 * for the last row whose fifth field isn't "NULL". It turns that row's timestamp plus one into a
 * yyyyMMddHH integer start, and sets the end to six hours before now, or to 18:00 of the previous
 * day before 06:00. It then walks every integer in between, skips values that aren't real dates,
 * fetches one page per slot with a single shared WebClient and cuts values out of the HTML by
 * searching for labels. The first pass stores several readings every three hours; the second
 * stores only the minimum or maximum temperature at the hours given in args[3] and args[4].
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace MeteoDataDownload
{
    class Program
    {
        static void Main(string[] args)
        {
            WebClient webClient = new WebClient();

            // Month lengths are used only to find the last day of the previous month when the end
            // date has to step back from the first of a month.
            int[] monthLengths = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            int dateStart;

            int year = DateTime.Now.Year, month = DateTime.Now.Month, day = DateTime.Now.Day, hour = DateTime.Now.Hour;
            StreamWriter sw;
            StreamReader sr;
            string[] line;

            //Calculate the date to start downloading from 
            int year1 = int.Parse(args[2]);

            // monthLengths holds the current year's, where the end date falls. The days of the
            // years downloaded are checked with DateTime.DaysInMonth.
            if (((year % 4 == 0) && (year % 100 != 0)) || (year % 400 == 0))
            {
                monthLengths[1] = 29;
            }

            // These are the defaults when there is no file or no usable row. With hour1 = -1 the
            // start works out to hour 00 of January 1 of args[2], e.g. -1 + 2023010100 + 1 =
            // 2023010100.
            int month1 = 1;
            int day1 = 1;
            int hour1 = -1;

            if (System.IO.File.Exists("meteodata_" + args[0] + "_" + args[2] + ".csv"))
            {
                sr = new StreamReader("meteodata_" + args[0] + "_" + args[2] + ".csv");
                // Skips the first line as a header.
                sr.ReadLine();

                while (!sr.EndOfStream)
                {
                    try
                    {
                        // A row left empty by a failed download splits into a single field, so
                        // line[4] throws and the empty catch skips it. A field that fails
                        // int.Parse is skipped the same way. The last good row read sets the
                        // resume point.
                        line = sr.ReadLine().Split(';');

                        if (line[4] != "NULL")
                        {
                            year1 = int.Parse(line[0]);
                            month1 = int.Parse(line[1]);
                            day1 = int.Parse(line[2]);
                            hour1 = int.Parse(line[3]);
                        }
                    }
                    catch
                    {
                    }
                }

                sr.Close();
            }


            // Example: a last saved row of 2023;05;10;18 gives 2023051018 + 1 = 2023051019. That
            // hour is not a multiple of three, so the loop's filter moves on until 2023051021.
            dateStart = hour1 + 100 * (day1 + 100 * (month1 + 100 * year1)) + 1;

            //Calculate the date to end downloading at 
            int dateEnd = hour + 100 * (day + 100 * (month + 100 * year)) - 6;
            // Before 06:00 the end is 18:00 of the previous day, e.g. 03:00 on 5 March 2024 gives
            // 2024030418. On the first of a month the previous day comes from monthLengths, e.g. 1
            // March 2024 gives 2024022918, or in January it is 31 December of the previous year.
            if (hour < 6)
            {
                dateEnd = 18 + 100 * ((day - 1) + 100 * (month + 100 * year));
                if (day == 1)
                {
                    dateEnd = month == 1
                        ? 18 + 100 * (31 + 100 * (12 + 100 * (year - 1)))
                        : 18 + 100 * (monthLengths[month - 2] + 100 * ((month - 1) + 100 * year));
                }
            }

            // Nothing is fetched when the last saved slot is already at or past the end.
            if (dateStart < dateEnd)
            {
                // The file is opened in append mode, so new rows follow the existing ones.
                sw = new StreamWriter("meteodata_" + args[0] + "_" + args[2] + ".csv", true);

                // Steps through every integer between the two yyyyMMddHH values, and most of them
                // are not real times. The filter below keeps only hours divisible by three and
                // below 24, with a valid month and day. The month checks come before DaysInMonth,
                // so && stops before that call could receive month 0 or 13.
                for (int i = dateStart; i <= dateEnd; i++)
                {
                    //Download data for each day from dateStart to dateEnd (with step = 3 hours)
                    if ((i % 100 % 3 == 0) && (i % 100 < 24) && (i / 10000 % 100 < 13) && (i / 10000 % 100 > 0) && (i / 100 % 100 <= DateTime.DaysInMonth(i / 1000000, i / 10000 % 100)) && (i / 100 % 100 > 0))
                    {
                        // Unpacking yyyyMMddHH: i/1000000 is the year, i/10000%100 the month,
                        // i/100%100 the day and i%100 the hour. The variables hold those values
                        // under the same names, and the URL path and CSV row run
                        // year/month/day/hour.
                        string month2 = (i / 10000 % 100).ToString(), year2 = (i / 1000000).ToString(), day2 = (i / 100 % 100).ToString(), hour2 = (i % 100).ToString();

                        // Pads month, day and hour to two digits, e.g. month 3 becomes 03, so the
                        // URL path and CSV fields keep a fixed width.
                        if (i / 10000 % 100 < 10)
                        {
                            month2 = "0" + month2;
                        }

                        if (i / 100 % 100 < 10)
                        {
                            day2 = "0" + day2;
                        }

                        if (i % 100 < 10)
                        {
                            hour2 = "0" + hour2;
                        }

                        try
                        {
                            webClient.Encoding = Encoding.UTF8;
                            // If the download throws, the catch prints Error! and the message
                            // below is never shown.
                            string download = webClient.DownloadString("http://old.meteoinfo.ru/archive-pogoda/russia/" + args[1] + "/" + args[0] + "/" + year2 + "/" + month2 + "/" + day2 + "/" + hour2);

                            Console.WriteLine("Trying to download data from: http://old.meteoinfo.ru/archive-pogoda/russia/" + args[1] + "/" + args[0] + "/" + year2 + "/" + month2 + "/" + day2 + "/" + hour2);
                            // The row is built first and written only once every value is parsed,
                            // so a page that fails to parse leaves an empty line, not a row that
                            // counts as saved.
                            string row = year2 + ";" + month2 + ";" + day2 + ";" + hour2 + ";";

                            // Each value is found by jumping to its label and taking the text
                            // after the next tag, up to the following '<'. A missing label makes
                            // IndexOf return -1, so Substring throws and nothing of the row is
                            // written.
                            string temperature = download.Substring(download.IndexOf("Температура воздуха"));
                            // Remove(0, 3) strips the three-character bold tag. The decimal point
                            // becomes a comma, which the semicolon separator allows; pressure and
                            // wind speed are copied as found.
                            row += temperature.Substring(temperature.IndexOf("<b>")).Remove(0, 3).Split('<')[0].Replace('.', ',') + ";";

                            string pressure = download.Substring(download.IndexOf("Атмосферное давление на уровне станции"));
                            // Remove(0, 21) strips exactly the 21 characters of the cell tag that
                            // IndexOf located.
                            row += pressure.Substring(pressure.IndexOf("<td class=pogodacell>")).Remove(0, 21).Split('<')[0] + ";";

                            string windSpeed = download.Substring(download.IndexOf("Скорость ветра"));
                            row += windSpeed.Substring(windSpeed.IndexOf("<td class=pogodacell>")).Remove(0, 21).Split('<')[0] + ";";

                            string windDirection = download.Substring(download.IndexOf("Направление ветра"));
                            windDirection = windDirection.Substring(windDirection.IndexOf("<td class=pogodacell>")).Remove(0, 21).Split('<')[0];

                            // Replaces each of eight direction labels with a multiple of 45, from
                            // 0 to 315. Any other text is written as it stands.
                            switch (windDirection)
                            {
                                case "Ю":
                                    windDirection = "0";
                                    break;

                                case "Ю-З":
                                    windDirection = "45";
                                    break;

                                case "З":
                                    windDirection = "90";
                                    break;

                                case "С-З":
                                    windDirection = "135";
                                    break;

                                case "С":
                                    windDirection = "180";
                                    break;

                                case "С-В":
                                    windDirection = "225";
                                    break;

                                case "В":
                                    windDirection = "270";
                                    break;

                                case "Ю-В":
                                    windDirection = "315";
                                    break;
                            }

                            sw.Write(row + windDirection);
                        }
                        catch
                        {
                            Console.WriteLine("Error!");
                        }

                        // Ends the row even after an error, giving an empty line.
                        sw.WriteLine();
                    }
                }

                sw.Close();
            }



            //==================================================================MIN AND MAX TEMPERATURE===================================================

            year1 = int.Parse(args[2]);

            // The second pass resets the resume state and repeats the same start and end
            // calculation for the min/max file.
            month1 = 1;
            day1 = 1;
            hour1 = -1;

            // These are the hours at which the minimum and maximum temperatures are fetched.
            int minHour = int.Parse(args[3]), maxHour = int.Parse(args[4]);
            if(System.IO.File.Exists("minmax_" + args[0] + "_" + args[2] + ".csv"))
            {
                sr = new StreamReader("minmax_" + args[0] + "_" + args[2] + ".csv");
                sr.ReadLine();

                while (!sr.EndOfStream)
                {
                    try
                    {
                        line = sr.ReadLine().Split(';');

                        if (line[4] != "NULL")
                        {
                            year1 = int.Parse(line[0]);
                            month1 = int.Parse(line[1]);
                            day1 = int.Parse(line[2]);
                            hour1 = int.Parse(line[3]);
                        }
                    }
                    catch
                    {
                    }
                }

                sr.Close();
            }

            dateStart = hour1 + 100 * (day1 + 100 * (month1 + 100 * year1)) + 1;
            dateEnd = hour + 100 * (day + 100 * (month + 100 * year)) - 6;
            if (hour < 6)
            {
                dateEnd = 18 + 100 * ((day - 1) + 100 * (month + 100 * year));
                if (day == 1)
                {
                    dateEnd = month == 1
                        ? 18 + 100 * (31 + 100 * (12 + 100 * (year - 1)))
                        : 18 + 100 * (monthLengths[month - 2] + 100 * ((month - 1) + 100 * year));
                }
            }

            if (dateStart < dateEnd)
            {
                // As in the first pass, the file is appended to, so earlier rows stay in place.
                sw = new StreamWriter("minmax_" + args[0] + "_" + args[2] + ".csv", true);

                for (int i = dateStart; i <= dateEnd; i++)
                {
                    // Unlike the first pass there is no three-hour step: only the two given hours
                    // pass. An hour of 24 or more never gets past the date check below.
                    if ((i % 100 == minHour) || (i % 100 == maxHour))
                    {
                        if ((i % 100 < 24) && (i / 10000 % 100 < 13) && (i / 10000 % 100 > 0) && (i / 100 % 100 <= DateTime.DaysInMonth(i / 1000000, i / 10000 % 100)) && (i / 100 % 100 > 0))
                        {
                            string month2 = (i / 10000 % 100).ToString(), year2 = (i / 1000000).ToString(), day2 = (i / 100 % 100).ToString(), hour2 = (i % 100).ToString();

                            if (i / 10000 % 100 < 10)
                            {
                                month2 = "0" + month2;
                            }

                            if (i / 100 % 100 < 10)
                            {
                                day2 = "0" + day2;
                            }

                            if (i % 100 < 10)
                            {
                                hour2 = "0" + hour2;
                            }

                            try
                            {
                                webClient.Encoding = Encoding.UTF8;
                                string download = webClient.DownloadString("http://old.meteoinfo.ru/archive-pogoda/russia/" + args[1] + "/" + args[0] + "/" + year2 + "/" + month2 + "/" + day2 + "/" + hour2);
                                
                                Console.WriteLine("Trying to download data from: http://old.meteoinfo.ru/archive-pogoda/russia/" + args[1] + "/" + args[0] + "/" + year2 + "/" + month2 + "/" + day2 + "/" + hour2);
                                string row = year2 + ";" + month2 + ";" + day2 + ";" + hour2 + ";";

                                // The maximum is checked first, so when args[3] and args[4] are
                                // equal each slot stores only the maximum.
                                if (i % 100 == maxHour)
                                {
                                    string temperature = download.Substring(download.IndexOf("Максимальная температура"));
                                    // Only one value follows the date fields here, and its decimal
                                    // point becomes a comma as in the first pass.
                                    sw.Write(row + temperature.Substring(temperature.IndexOf("<b>")).Remove(0, 3).Split('<')[0].Replace('.', ','));
                                }
                                else
                                {
                                    string temperature = download.Substring(download.IndexOf("Минимальная температура"));
                                    sw.Write(row + temperature.Substring(temperature.IndexOf("<b>")).Remove(0, 3).Split('<')[0].Replace('.', ','));
                                }

                            }
                            catch
                            {
                                Console.WriteLine("Error!");
                            }

                            // Every matched slot ends with a line break, so a failure leaves an
                            // empty line, which the resume scan above skips.
                            sw.WriteLine();
                        }
                    }
                }
                sw.Close();
            }
        }
    }
}
