/*
 * Holds a month, day and title in public fields; the default is month 1, day 1,
 * Constants.UNTITLED.
 */
namespace VALMELIN
{
	public class Annual
	{
		public int month;
		public int day;
		public string title;
		public Annual()
		{
			this.month = this.day = 1;
			this.title = Constants.UNTITLED;
		}
		public Annual(int m, int d, string t)
		{
			this.month = m;
			this.day = d;
			this.title = t;
		}
		public Annual Copy()
		{
			return new Annual(this.month, this.day, this.title);
		}
	}
}
