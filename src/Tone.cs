using System;
using System.IO;
using Agilent.TMFramework;

namespace Agilent.SYVOTOR.NPR
{
    /// <summary>
    /// Represents a tone in an Agilent NPR playlist.
    /// </summary>
    internal class Tone
    {
        // offset can be positive or negative
        protected int    offset;
        protected double power;
        protected double phase;
        /// <summary>
        /// Constructor for the class Tone.
        /// </summary>
        /// <param name="offset">The frequency offset of the tone.</param>
        /// <param name="power">The power of the tone in dB.</param>
        /// <param name="phase">The phase of the tone in radians.</param>
        public Tone(int offset, double power, double phase)
        {
            this.offset = offset;
            this.power  = power;
            this.phase  = phase;
        }

        /// <summary>
        /// Gets the frequency offset of the tone.
        /// </summary>
        public int Offset
        {
            get
            {
                return offset;
            }
        }

        /// <summary>
        /// Gets or sets the power of the tone. Power can be set to -1000 dB which
        /// indicates an inactive tone.
        /// </summary>
        public virtual double Power
        {
            get
            {
                return power;
            }
            set
            {
                power = value;
            }
        }

        /// <summary>
        /// Gets or sets the phase of the tone. A negative phase
        /// is shifted up by 2 pi.
        /// </summary>
        public virtual double Phase
        {
            get
            {
                return phase;
            }
            set
            {
                phase = value;
                // Only one 2 pi is added, so a phase below -2 pi stays negative.
                if (phase < 0.0)
                    phase += 2.0 * Math.PI;
            }
        }

        /// <summary>
        /// Gets the complex value of the tone.
        /// </summary>
        public virtual Complex ComplexValue
        {
            get
            {
                // A power of exactly 0.0 is treated as unit amplitude; otherwise dB converts to
                // linear amplitude, e.g. -20 dB gives 0.1.
                double amplitude = (Power == 0.0) ? 1.0 : Math.Pow(10,Power / 20.0);
                return Complex.FromPolarComplex(amplitude, Phase);
            }
        }
    }

    /// <summary>
    /// Represents a cancel tone in an Agilent Signal Generator NPR playlist.
    /// </summary>
    internal class CancelTone : Tone
    {
        /// <summary>
        /// -1000 dB marks an unset or inactive level.
        /// </summary>
        private double levelMeasured = -1000.0;
        private double levelProbe1 = 0.0;
        private double levelProbe2 = 0.0;
        private bool levelValid = false;
        private bool correctionsLocked = false;
        private bool reductionFlag = false;
        private bool partialFlag = false;
        private Tone cumulative = null;
        /// <summary>
        /// Constructor for the class CancelTone.
        /// </summary>
        /// <param name="offset">The frequency offset of the tone.</param>
        public CancelTone(int offset) : base(offset, -1000.0, 0.0)
        {
            // The base tone holds the pending correction and cumulative holds the merged total;
            // both start inactive at -1000 dB.
            cumulative = new Tone(offset, -1000.0, 0.0);
        }

        /// <summary>
        /// Only the offset and the cumulative tone are stored, so a loaded tone starts with no
        /// pending correction.
        /// </summary>
        public CancelTone(BinaryReader reader, int version) : base(0, -1000.0, 0.0)
        {
            this.offset = reader.ReadInt32();

            double power = reader.ReadDouble();
            double phase = reader.ReadDouble();
            cumulative = new Tone(Offset, power, phase);
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(Offset);
            writer.Write(cumulative.Power);
            writer.Write(cumulative.Phase);
        }

        /// <summary>
        /// Gets the complex value of the tone.
        /// </summary>
        public override Complex ComplexValue
        {
            get
            {
                // Sum of the pending correction and the stored total as complex amplitudes.
                return base.ComplexValue + cumulative.ComplexValue;
            }
        }

        /// <summary>
        /// Gets or sets the power level of the tone measured by a spectrum 
        /// analyzer. Setting it marks the measured level as valid.
        /// </summary>
        public double LevelMeasured
        {
            get
            {
                return this.levelMeasured;
            }
            set 
            {
                this.levelMeasured = value;
                this.levelValid = true;
            }
        }

        /// <summary>
        /// Gets or sets a flag that determines if the measured tone level is valid.
        /// </summary>
        public bool LevelValid
        {
            get
            {
                return this.levelValid;
            }
            set
            {
                this.levelValid = value;
            }
        }

        /// <summary>
        /// Gets or sets a double representing the level of the tone LEVel:offset[-1]
        /// A value of 0.0 means that this property has not been set
        /// </summary>
        public double LevelProbe1
        {
            get
            {
                return this.levelProbe1;
            }
            set
            {
                this.levelProbe1 = value;
            }
        }

        /// <summary>
        /// Gets or sets a double representing the level of the tone LEVel:offset[+1]
        /// A value of 0.0 means that this property has not been set
        /// </summary>
        public double LevelProbe2
        {
            get
            {
                return this.levelProbe2;
            }
            set
            {
                this.levelProbe2 = value;
            }
        }

        /// <summary>
        /// Gets or sets a bool representing whether or not the corrections have been locked in
        /// </summary>
        public bool CorrectionsLocked
        {
            get
            {
                return this.correctionsLocked;
            }
            set
            {
                this.correctionsLocked = value;
            }
        }

        /// <summary>
        /// Gets or sets a bool representing whether a signal cancel has succeeded or failed.
        /// True for a failure, false for a success.
        /// </summary>
        public bool ReductionFlag
        {
            get
            {
                return this.reductionFlag;
            }
            set
            {
                this.reductionFlag = value;
            }
        }

        /// <summary>
        /// Gets or sets a bool representing whether a partial signal cancel was done
        /// </summary>
        public bool PartialFlag
        {
            get
            {
                return this.partialFlag;
            }
            set
            {
                this.partialFlag = value;
            }
        }

        /// <summary>
        /// When locked, the pending correction is folded into the cumulative tone and the lock is
        /// cleared; the pending part is then always reset to inactive.
        /// </summary>
        public void MergeCorrection()
        {
            if (correctionsLocked)
            {
                Complex c = this.ComplexValue;
                // Linear magnitude back to dB, the inverse of the conversion in Tone.ComplexValue.
                cumulative.Power = (20.0 * Math.Log10(c.GetMagnitude()));
                cumulative.Phase = c.GetPhase();
                correctionsLocked = false;
            }
            this.Power = -1000.0;
            this.Phase = 0.0;
        }
    }

    /// <summary>
    /// Represents a signal tone in an Agilent Signal Generator NPR playlist.
    /// </summary>
    internal class SignalTone : Tone
    {
        /// <summary>
        /// Constructor for the class SignalTone
        /// </summary>
        /// <param name="offset">The frequency offset of the tone.</param>
        /// <param name="phase">The phase of the tone in radians.</param>
        public SignalTone(int offset, double phase)
            : base(offset, 0.0, phase)
        {
        }
    }
}
