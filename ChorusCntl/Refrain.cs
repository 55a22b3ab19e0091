/*
 * Takes a snapshot of a Chorus's voices as an array of notes, one per voice, while holding a
 * caller-supplied lock. It then computes each note's volume from strength and equalisation. clone
 * makes a deep copy under the same lock. Call setup before clone or calcVols, since those read
 * arrays that only setup fills.
 */
using System.Collections.Generic;
using System.Linq;
using System;


namespace ChorusCntl
{
	public class Refrain
	{
		public Note[] note;

		public int[] eqs;
		public List<int> activeVoices;
		public int sampleNum = -1;
		public string noteOrder;

		public Refrain() 
		{
		}

		/// <summary>
		/// Volume grows as 2 to the power of strength times eq, then all are scaled so the loudest
		/// is 0.75. For example, exponents 1 and 2 give 2 and 4, factor 0.1875, volumes 0.375 and
		/// 0.75.
		/// </summary>
		void calcVols()
		{
			double[] vol = new double[eqs.Length];
			double loudestVol;
			double maxVol,volAdjustFactor;
			for (int i = 0; i < note.Length; i++)
			{
				vol[i] = Math.Pow(2, note[i].sigStrength * eqs[i]);
			}
			loudestVol = 0.75;
			maxVol = vol.Max();
			volAdjustFactor = 1;
			if (maxVol > 0)
			{
				volAdjustFactor = loudestVol / maxVol;
			}
			for (int i = 0; i < note.Length; i++)
			{
				note[i].vol = volAdjustFactor * vol[i];
			}
		}

		internal void setup(Chorus chorus, object aLock)
		{
			lock (aLock)
			{
				activeVoices = chorus.activeVoices.ToList();
				note = new Note[chorus.totalVoices];
                double minVal = chorus.sigStrength.Min();
                double maxVal = chorus.sigStrength.Max();

                int noteDur = 0;
				for (int j = 0; j < note.Length; j++)
				{
					double stren = chorus.sigStrength[j];
					if (!activeVoices.Contains(j))
					{
						noteDur = 0;
					}
					else if (chorus.noteDuration == "allEqual")
					{
						noteDur = 300;
					}
					else if (chorus.noteDuration == "viaStrength")
					{
						const double timeMSmin = 300;
						const double timeMSmax = 900;
						double span = 1;
						if (maxVal != minVal)
						{
							span = maxVal - minVal;
						}
						double m = (timeMSmax - timeMSmin) / span;
						double b = timeMSmax - m * maxVal;
						noteDur = (int)(m * stren + b);
					}

					note[j] = new Note(stren, chorus.freqs[j], noteDur, j);
				} //j

				eqs = chorus.eqs.ToArray();
				sampleNum = chorus.sampleNum;
				noteOrder = chorus.noteOrder;
			} //lock
			// Runs outside the lock because it only reads this object's own copies.
			calcVols();
		}

		/// <summary>
		/// Copies each note, with its volume, so later setup calls on either object leave the other
		/// unchanged.
		/// </summary>
		public Refrain clone(object aLock)
		{
			Refrain obj = new Refrain();
			lock (aLock)
			{
				obj.eqs = eqs.ToArray();
				obj.activeVoices = activeVoices.ToList();
				obj.sampleNum = sampleNum;

				obj.note = new Note[note.Length];
				obj.noteOrder = noteOrder;
				for (int i = 0; i < note.Length; i++)
				{
					obj.note[i] = new Note(note[i].sigStrength, note[i].freq, note[i].timeMS,note[i].asListedIndx);
					obj.note[i].vol = note[i].vol;
				} //i
			} //lock
			return obj;
		}
	}
}
