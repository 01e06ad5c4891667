/*
 * Holds one holiday table row exactly as passed to the constructor: year kind and range, month,
 * day kind and value, and name.
 */
namespace VALMELIN {
public class Holiday
{

// table

public HolidayYear year_type;
public int year_min, year_max;
public int month;
public HolidayDay day_type;
public int day;
public string name;



// init

public Holiday(
	HolidayYear yt, int ymin, int ymax,
	int m, HolidayDay dt, int d,
	string n )
{
	year_type = yt;
	year_min  = ymin;
	year_max  = ymax;

	month     = m;
	day_type  = dt;
	day       = d;

	name      = n;
}



} // end class
} // end namespace
