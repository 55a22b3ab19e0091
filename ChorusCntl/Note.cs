/*
 * Holds one voice's data: signal strength, frequency, duration in milliseconds, computed volume
 * and its voice index.
 */
using NAudioLib;

namespace ChorusCntl
{
	public class Note
	{
		public double sigStrength;
		public int freq;
		public int timeMS;
		public double vol;
		public int asListedIndx;

		public Note(double stren, int freq, int time, int indx)
		{
			this.sigStrength = stren;
			this.freq = freq;
			this.timeMS = time;
			this.asListedIndx = indx;
		}
	}
}
