/*
 * Plays a single sine Tone through a series of notes built from per-voice frequencies, equalizer
 * values and signal strengths, and shows each note's values in a row of labels. Most setters store
 * their input and then rebuild a Refrain under a lock, bumping sampleNum. playSignals runs on a
 * background task. On each pass it takes the latest Refrain, sorts its notes, updates the labels
 * through Invoke, plays each note, and then waits for sampleNum to change. Playback ends when both
 * the music and EQ flags are off, or when a label has no handle.
 */
namespace ChorusCntl
{
  using System.Linq;
  using System;
  using System.Threading.Tasks;
  using NAudioLib;

  using System.Windows.Forms;
  using System.Drawing;
  using System.Collections.Generic;

  public class Chorus
  {
    /// <summary>
    /// Fixed at the list box item count, and sizes sigStrength and eqs.
    /// </summary>
    public int totalVoices;
    public Tone tone;
    public double[] sigStrength;
    public bool musicIsOn;
    bool signalsAreRunning;
    bool eqIsOn;
    public int[] freqs;
    public int[] eqs;
    /// <summary>
    /// Bumped on every rebuild; playback compares it to tell whether a newer Refrain exists.
    /// </summary>
    public int sampleNum;
    Label[] strength;
    public string noteDuration = "allEqual";
    public string noteOrder = "asListed";
    Refrain freshRefrain;
    public List<int> activeVoices;
    ListBox freqNameBox;

    public Chorus(ListBox listBox, Label[] strength)
    {
      freqNameBox = listBox;
      activeVoices = new List<int>(0);
      totalVoices = listBox.Items.Count;
      tone = new Tone(44100);
      sigStrength = new double[totalVoices];
      this.strength = strength;
      // Every voice starts with an equalizer value of 1.
      this.eqs = Enumerable.Repeat(1, totalVoices).ToArray();
      mute();
    }

    void makeRefrain()
    {
      // Serializes rebuilds from concurrent setter calls so sampleNum and freshRefrain change
      // together.
      lock (this)
      {
        sampleNum++;
        freshRefrain = new Refrain();
        freshRefrain.setup(this, this);
      }
    }

    public void mute()
    {
      tone.Amplitude = 0;
    }

    /// <summary>
    /// A setter must have built freshRefrain before this runs.
    /// </summary>
    public async void playSignals()
    {
      mute();
      tone.WaveOut.Play();
      Color backColor = Color.Transparent;
      while (musicIsOn || eqIsOn)
      {
        // Taken fresh at the start of each pass, since setters may replace freshRefrain at any
        // time.
        Refrain refrain = freshRefrain.clone(this);
        // With no active voices, the loop polls every 100 ms.
        if (refrain.activeVoices.Count == 0)
          await Task.Delay(100);
        else
        {
          // Any other noteOrder value leaves the notes in the order the Refrain built them.
          if (refrain.noteOrder == "byStrength")
            refrain.note = refrain.note.OrderBy(x => x.sigStrength).ToArray();
          else if (refrain.noteOrder == "byFreq")
            refrain.note = refrain.note.OrderBy(x => x.freq).ToArray();
          else if (refrain.noteOrder == "asListed")
            refrain.note = refrain.note.OrderBy(x => x.asListedIndx).ToArray();

          for (int i = 0; i < refrain.note.Length; i++)
          {
            int indx = refrain.note[i].asListedIndx;
            // A label without a handle means the form is gone, so playback stops at once.
            if (strength[indx].IsHandleCreated)
            {
              // Labels are written through Invoke because this loop may run off the UI thread.
              strength[indx].Invoke(new Action(() => {
                strength[indx].Text = string.Format("{0:f2}, ", refrain.note[i].vol) +
                  string.Format("{0}, ", refrain.note[i].timeMS) +
                  string.Format("{0:f2}", refrain.note[i].sigStrength);
                }));
              backColor = strength[indx].BackColor;
            }
            else
            {
              tone.WaveOut.Stop();
              signalsAreRunning = false;
              return;
            }
          }
          if (tone.WaveOut.Volume == 0)
            tone.turnOnVoume();

          for (int i = 0; i < refrain.note.Length; i++)
          {
            if (!musicIsOn && !eqIsOn)
              break;
            Note note = refrain.note[i];
            // Notes with zero duration or volume are skipped and not highlighted.
            if (note.timeMS > 0 && note.vol != 0)
            {
              int indx = note.asListedIndx;
              strength[indx].Invoke(new Action(() => strength[indx].BackColor = Color.Pink));
              tone.Amplitude = note.vol;
              tone.Frequency = note.freq;
              int timeMS;
              // EQ mode plays each note for a fixed 500 ms, whatever its own timing.
              if (eqIsOn)
                timeMS = 500;
              else
                timeMS = note.timeMS;
              await Task.Delay(timeMS);
              strength[indx].Invoke(new Action(() => strength[indx].BackColor = backColor));
            }
          }
          tone.Amplitude = 0;
          // Yields until a setter bumps sampleNum, so the same refrain is not replayed.
          while (freshRefrain.sampleNum == refrain.sampleNum && (musicIsOn || eqIsOn))
            await Task.Yield();
        }
      }
      tone.WaveOut.Stop();
      signalsAreRunning = false;
    }

    public void setActive(List<int> active)
    {
      activeVoices = active;
      activeVoices.Sort();
      makeRefrain();
    }

    public void setFrequencies(int[] freqs)
    {
      this.freqs = freqs;
      makeRefrain();
    }

    internal void setEq(int[] okEq)
    {
      eqs = okEq;
      makeRefrain();
    }

    /// <summary>
    /// Ignored while neither mode is on; copies the first totalVoices values, so strength must hold
    /// at least that many.
    /// </summary>
    public void setStrengths(double[] strength, int[] msTimes = null)
    {
      if (!musicIsOn && !eqIsOn)
        return;
      System.Array.Copy(strength, sigStrength, totalVoices);
      makeRefrain();
    }

    internal async void turnOnEQ(bool yes)
    {
      // EQ mode feeds equal 0.5 strengths every second, which rebuilds the refrain and lets the
      // loop replay.
      double[] strength = Enumerable.Repeat(0.5, totalVoices).ToArray();
      if (yes)
      {
        eqIsOn = true;
        if (!signalsAreRunning)
        {
          signalsAreRunning = true;
          // Because playSignals is async void, this task finishes at its first pending await
          // rather than when playback ends, so the strength loop below starts promptly.
          await Task.Run(new Action(playSignals));
        }
        while (eqIsOn)
        {
          setStrengths(strength);
          await Task.Delay(1000);
        }
      }
      else
        eqIsOn = false;
    }

    public async void turnOnMusic(bool yes = true)
    {
      if (yes)
      {
        musicIsOn = true;
        if (!signalsAreRunning)
        {
          signalsAreRunning = true;
          await Task.Run(new Action(playSignals));
        }
      }
      else
        musicIsOn = false;
    }
  }
}
