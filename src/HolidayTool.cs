/*
 * Loads Japanese public-holiday rules from a delimited text file and answers whether a given date
 * is a holiday. Load parses each line into a Holiday with a year range, a month and a day rule,
 * and keeps the results in a shared static list. IsHoliday must be called only after Load, because
 * it searches that list. It also treats a Monday on or after a set date as a substitute holiday
 * when the Sunday before it is a holiday.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace VALMELIN
{
    public class HolidayTool
    {
        /// <summary>
        /// Shared by Load and IsHoliday, and kept in file order, so when several rules match a date
        /// the earliest line's name wins.
        /// </summary>
        static List<Holiday> holidays;

        public static void Load(string inPath)
        {
            // Each Load replaces the previous rules, and a missing file leaves the list empty, so
            // every date then tests as a non-holiday apart from its weekday.
            holidays = new List<Holiday>();

            if (File.Exists(inPath))
            {
                using (StreamReader sr = new StreamReader(inPath))
                {
                    string line;
                    Regex regYear = new Regex(@"(\d+)?(-)?(\d+)?");
                    Regex regDay = new Regex(@"(\d+)?([M?])?", RegexOptions.IgnoreCase);

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Each line needs four fields: a name, a year spec, a month number and a
                        // day spec. A line with the wrong field count, an empty name or year
                        // field, or a non-numeric month is skipped.
                        string []v = line.Split(Constants.DELIM1);
                        if (v.Length != 4
                            || v[0].Length == 0
                            || !Int32.TryParse(v[2], out int month)
                            || v[1].Length == 0) continue;

                        Match m = regYear.Match(v[1]);
                        if (!m.Success) continue;

                        // Groups 1 and 3 hold the years before and after the dash, and 0 marks a
                        // missing side. For example "2007-2018" gives min 2007 and max 2018.
                        int year_min = m.Groups[1].Captures.Count > 0 ? Int32.Parse(m.Groups[1].Value) : 0;
                        int year_max = m.Groups[3].Captures.Count > 0 ? Int32.Parse(m.Groups[3].Value) : 0;
                        // A year field with no digits, such as a bare dash, gives no usable range.
                        if (year_min == 0 && year_max == 0) continue;

                        HolidayYear year_type;

                        // With a dash, the missing side picks the bound: "-2006" gives LE, "1948-"
                        // gives GE, and both sides give LGE. With no dash the field is one exact
                        // year.
                        if (m.Groups[2].Captures.Count > 0)  // -含む
                        {
                            if (year_min == 0)  // - ～
                            {
                                year_type = HolidayYear.LE;
                            }
                            else if (year_max == 0) // ～ -
                            {
                                year_type = HolidayYear.GE;
                            }
                            else // ～ - ～
                            {
                                year_type = HolidayYear.LGE;
                            }
                        }
                        else
                        {
                            year_type = HolidayYear.EQ;
                        }

                        if (v[3].Length == 0) continue;
                        m = regDay.Match(v[3]);
                        if (!m.Success) continue;

                        // The day spec is a number with an optional suffix: "3M" means the third
                        // Monday, "20?" marks a computed or conditional date, and a plain "1" is a
                        // fixed day.
                        int day = m.Groups[1].Captures.Count > 0 ? Int32.Parse(m.Groups[1].Value) : 0;
                        HolidayDay day_type = HolidayDay.NONE;

                        if (m.Groups[2].Captures.Count > 0) // M、?
                        {
                            switch (m.Groups[2].Value.ToUpper())
                            {
                                case "M": // 月の第x週
                                    day_type = HolidayDay.MONDAY;
                                    break;
                                case "?": // x日に近い日
                                    // A "?" suffix makes a rule only for the months and days
                                    // handled here. In month 3 the name must start with one fixed
                                    // character, and in month 9 the first character picks SEPTX or
                                    // AUTUMN. Any other combination leaves the type NONE, and the
                                    // line is dropped.
                                    switch (month)
                                    {
                                        case 3: // 春分の日 3月20ごろ
                                            if (v[0][0] == '春') day_type = HolidayDay.SPRING;
                                            break;
                                        case 5: // みどりの日 5月4日 or 振替休日 5月6日
                                            switch (day)
                                            {
                                                case 4: // みどりの日 5月4日
                                                    day_type = HolidayDay.MAY4;
                                                    break;
                                                case 6: // 振替休日 5月6日
                                                    day_type = HolidayDay.MAY6;
                                                    break;
                                            }
                                            break;
                                        case 9: // 秋分の日 9月23日ごろ
                                            switch (v[0][0])
                                            {
                                                case '国':
                                                    day_type = HolidayDay.SEPTX;
                                                    break;
                                                case '秋':
                                                    day_type = HolidayDay.AUTUMN;
                                                    break;
                                            }
                                            break;
                                    }
                                    break;
                            }
                        }
                        else // 日付
                        {
                            if (day == 0) continue;
                            day_type = HolidayDay.NORMAL;
                        }

                        if (day_type != HolidayDay.NONE)
                        {
                            holidays.Add(new Holiday(year_type, year_min, year_max, month, day_type, day, v[0]));
                        }
                    }
                }
            }
        }

        public static bool IsHoliday(DateTime d, out string name)
        {
            // A rule matches only when the month, the year range and the day rule all agree with
            // the date.
            Holiday found = holidays.Find(h =>
            {
                return d.Month == h.month
                    && MatchYear(d.Year, h)
                    && MatchDay(d, h);
            });

            if (found != null)
            {
                name = found.name;
                return true;
            }

            // The recursive call checks the Sunday before. That date is not a Monday, so the
            // recursion stops after one level. The Monday takes the fixed substitute-holiday name,
            // not the Sunday holiday's name.
            if (d.DayOfWeek == DayOfWeek.Monday
                && d >= enforce_date
                && IsHoliday(d.AddDays(-1), out string n))
            {
                name = "振替休日";
                return true;
            }

            // A non-holiday reports Constants.NLSPC as its name and returns false.
            name = Constants.NLSPC;
            return false;
        }

        public static bool IsHoliday(DateTime d)
        {
            return IsHoliday(d, out _);
        }

        static bool MatchYear(int y, Holiday h)
        {
            switch (h.year_type)
            {
                case HolidayYear.EQ:
                    return y == h.year_min;
                case HolidayYear.LE:
                    return y <= h.year_max;
                case HolidayYear.GE:
                    return y >= h.year_min;
                default:
                    // Covers LGE, where both bounds are inclusive.
                    return y >= h.year_min && y <= h.year_max;
            }
        }

        static bool MatchDay(DateTime d, Holiday h)
        {
            switch (h.day_type)
            {
                case HolidayDay.NORMAL:
                    return  d.Day == h.day;
                case HolidayDay.MONDAY:
                    // Finds the week of the month from the day number. For example, day 15 gives
                    // (15-1)/7+1 = 3, so the date matches a rule with day 3 when it falls on the
                    // third Monday.
                    return d.DayOfWeek == DayOfWeek.Monday && ((d.Day - 1) / 7 + 1) == h.day;
                case HolidayDay.SPRING:
                    return d.Day == SpringEquinoxDay(d.Year);
                case HolidayDay.AUTUMN:
                    return d.Day == AutumnEquinoxDay(d.Year);
                case HolidayDay.MAY4:
                    // DayOfWeek counts from Sunday as 0, so "> Monday" accepts only Tuesday
                    // through Saturday.
                    return d.Day == h.day && d.DayOfWeek > DayOfWeek.Monday;
                case HolidayDay.MAY6:
                    return d.Day == h.day
                        && (d.DayOfWeek == DayOfWeek.Monday
                        || d.DayOfWeek == DayOfWeek.Tuesday
                        || d.DayOfWeek == DayOfWeek.Wednesday
                        )
                        ;
                default: // SEPTX
                    // Matches only a Tuesday that falls one day before the computed autumn equinox
                    // day.
                    return d.DayOfWeek == DayOfWeek.Tuesday && d.Day == (AutumnEquinoxDay(d.Year) - 1);
            }
        }

        // 春分日 https://eco.mtk.nao.ac.jp/koyomi/faq/syunbun.html
        static int SpringEquinoxDay(int y)
        {
            // Returns 0 outside 1948–2150, and no date has day 0, so SPRING rules never match
            // those years. For 2024: 20.8431 + 0.242194*44 - 44/4 = 20.4996, which truncates to
            // day 20. The division is integer division.
            if (y <= 1947) return 0;
            else if (y <= 1979) return (int)(20.8357 + 0.242194 * (y - 1980) - ((y - 1983) / 4));
            else if (y <= 2099) return (int)(20.8431 + 0.242194 * (y - 1980) - ((y - 1980) / 4));
            else if (y <= 2150) return (int)(21.851 + 0.242194 * (y - 1980) - ((y - 1980) / 4));
            else return 0;
        }

        // 秋分日 https://eco.mtk.nao.ac.jp/koyomi/faq/syubun.html
        static int AutumnEquinoxDay(int y)
        {
            // Same approach as SpringEquinoxDay with different constants. For 2024: 23.2488 +
            // 10.6565 - 11 = 22.9053, which truncates to day 22.
            if (y <= 1947) return 0;
            else if (y <= 1979) return (int)(23.2588 + 0.242194 * (y - 1980) - ((y - 1983) / 4));
            else if (y <= 2099) return (int)(23.2488 + 0.242194 * (y - 1980) - ((y - 1980) / 4));
            else if (y <= 2150) return (int)(24.2488 + 0.242194 * (y - 1980) - ((y - 1980) / 4));
            else return 0;
        }

        /// <summary>
        /// Mondays before this date never count as substitute holidays, even when the Sunday before
        /// is a holiday.
        /// </summary>
        static DateTime enforce_date = new DateTime(1973, 4, 12);
    }
}
