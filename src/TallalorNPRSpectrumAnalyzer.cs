using System;
using System.IO;
using Agilent.SYVOTOR.Hardware;
using Agilent.TMFramework.InstrumentIO;

namespace Agilent.SYVOTOR.NPR
{
    /// <summary>
    /// User interface for the Agilent Spectrum Analyzer.
    /// </summary>
    public class TallalorNPRSpectrumAnalyzer
    {
        private string address;
        TallalorNPRProject project = null;

        internal TallalorNPRSpectrumAnalyzer(TallalorNPRProject project)
        {
            this.project = project;
            SetDefaults();
        }

        /// <summary>
        /// Connect to an Agilent Spectrum Analyzer.
        /// </summary>
        /// <param name="address">The VISA resource string of the instrument.</param>
        /// <returns>The Visa resource name of the connected instrument or null if
        /// the connection failed.</returns>
        public string Connect(string address)
        {
            SpectrumAnalyzer.ValidateSupportDelegate validateSupport =
                new SpectrumAnalyzer.ValidateSupportDelegate(ValidateSupport);
            // ValidateSupport is passed in so the connection can report an unsupported model or
            // old firmware.
            SpectrumAnalyzer sa = SpectrumAnalyzer.Connect(address, validateSupport, true);

            if (sa == null)
                return null;

            // Each method returns the instrument to local control when done.
            sa.GoToLocal();
            return sa.ResourceName;
        }

        /// <summary>
        /// Test the connection of the instrument by just sending "*IDN?".
        /// </summary>
        public void TestIO()
        {
            Instrument instr = new Instrument(this.Address);
            instr.Query("*IDN?");
        }

        /// <summary>
        /// Checks to see if the instrument model is supported.
        /// </summary>
        /// <returns>True if the model is supported, false if not.</returns>
        public bool IsModelSupported()
        {
            SpectrumAnalyzer sa = SpectrumAnalyzer.Connect(this.Address, null, false);

            if (sa == null)
                return false;

            bool result = IsModelSupported(sa);
            sa.GoToLocal();
            return result;
        }

        /// <summary>
        /// Checks to see if the instrument firmware is compatible.
        /// </summary>
        /// <returns>True if the firmware is compatible, false if not.</returns>
        public bool HasCompatibleFirmware()
        {
            SpectrumAnalyzer sa = SpectrumAnalyzer.Connect(this.Address, null, false);

            if (sa == null)
                return false;

            bool result = this.HasCompatibleFirmware(sa);
            sa.GoToLocal();
            return result;
        }

        /// <summary>
        /// Checks to see if there is connectivity between the signal generator
        /// output and the spectrum analyzer input by sending a CW signal at the project frequency.
        /// </summary>
        /// <returns>True if an RF connection is found and normal output is observed</returns>
        public bool HasRFConnection()
        {
            // Both instruments are needed; if either connection fails the check reports false
            // without running the test.
            SignalGenerator sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
            SpectrumAnalyzer sa = SpectrumAnalyzer.Connect(this.Address, null, false);
            if (sg == null || sa == null)
                return false;

            bool hasRFConnection = false;
            bool hasRFReference = false;
            TestSystem(sg, sa, ref hasRFConnection, ref hasRFReference);
            sg.GoToLocal();
            sa.GoToLocal();
            return hasRFConnection;
        }

        /// <summary>
        /// Checks to see if there is a 10 MHz reference connection between
        /// the signal generator and the spectrum analyzer.
        /// </summary>
        /// <returns>True if RF reference is detected.</returns>
        public bool HasRFReference()
        {
            SignalGenerator sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
            SpectrumAnalyzer sa = SpectrumAnalyzer.Connect(this.Address, null, false);
            if (sg == null || sa == null)
                return false;

            bool hasRFConnection = false;
            bool hasRFReference = false;
            TestSystem(sg, sa, ref hasRFConnection, ref hasRFReference);
            sg.GoToLocal();
            sa.GoToLocal();
            return hasRFReference;
        }

        /// <summary>
        /// Gets or sets the address of the instrument.
        /// </summary>
        public string Address
        {
            get { return address; }
            set
            {
                // Null is accepted and skips the format check.
                if (value != null && !VisaResourceName.IsValid(value))
                    throw new ArgumentException("Invalid Spectrum Analyzer address");

                // The Equals test leaves the field untouched when the value is the same.
                if (!Equals(address, value))
                    address = value;
            }
        }

        internal void Save(BinaryWriter writer)
        {
            // Save and Load write and read only the address, in the same order; a null address is
            // written as an empty string and read back as null.
            writer.Write(address != null ? address : "");
        }

        internal void Load(BinaryReader reader, int version)
        {
            address = reader.ReadString();
            if (address.Length == 0) address = null;
        }

        internal void SetDefaults()
        {
            address = "GPIB0::18::INSTR";
        }

        /// <summary>
        /// Returns a message for the first check that fails, or null when the analyzer passes both.
        /// </summary>
        internal string ValidateSupport(SpectrumAnalyzer sa)
        {
            if (!IsModelSupported(sa))
               return "Spectrum Analyzer is not a supported model.";

            if (!HasCompatibleFirmware(sa))
                return "Spectrum Analyzer does not have minimum required firmware version.";

            return null;
        }

        internal void TestSystem(SignalGenerator sg, SpectrumAnalyzer sa, ref bool hasRFConnection, ref bool hasRFReference)
        {
            TallalorNPRSpectrumAnalyzerStatus status = TestSystem(sg, sa);
            // A shifted signal that fails to follow also counts as a lost connection.
            hasRFConnection = (status.hasRFConnection && status.mixerWorks);
            hasRFReference = status.hasRFReference;

        }

        internal TallalorNPRSpectrumAnalyzerStatus TestSystem(SignalGenerator sg, SpectrumAnalyzer sa)
        {
            TallalorNPRSpectrumAnalyzerStatus result = new TallalorNPRSpectrumAnalyzerStatus();
            result.hasRFConnection = true;
            result.hasRFReference = true;
            result.mixerWorks = true;

            // Both instruments save their current state first so the test can leave them as it
            // found them; the matching load and delete come after step 5.
            sg.SaveState(8, 51);
            sg.Preset();
            // The analyzer is tuned to the shifted frequency, so a negative sum is folded to its
            // magnitude before use as a center frequency.
            double testFreq = project.Signal.Frequency + project.Signal.FrequencyShift;
            double testFreqAbs = Math.Abs(testFreq);
            // Power per tone when the total is split evenly over ToneCount tones, e.g. -10 dBm
            // over 100 tones gives -10 - 20 = -30 dBm for the CW test tone.
            double testAmpl = project.Signal.Amplitude - 10.0 * Math.Log10(project.Signal.ToneCount);
            // The generator stays at the unshifted frequency while the analyzer looks at Frequency
            // + FrequencyShift.
            sg.RFFrequency = project.Signal.Frequency;
            sg.RFPower = testAmpl;
            sg.ArbEnabled = false;
            sg.RFOutputEnabled = true;
            sg.AlcEnabled = true;

            sa.SaveState(@"NPRSAVED.STA");
            sa.Preset();
            sa.CenterFrequency = testFreqAbs;
            sa.ContinuousSweepEnabled = false;
            sa.Span = 2.0e6; // 2 MHz
            sa.RBW = 100e3; // 100 KHz
            sa.VBW = 100e3; // 100 KHz

            // Step 1 - sweep to CW freq and see if absolute power correlates to the set power within 10 dB
            sa.Sweep();
            sa.MarkerPeakSearch();
            double actualFreq = sa.MarkerPosition;
            double actualAmpl = sa.MarkerValue;
            if (Math.Abs(actualFreq - testFreqAbs) > 1.0e6)
                result.hasRFConnection = false;
            // Expected reading is the generator power plus the path gain; more than 10 dB off
            // counts as no connection.
            if (Math.Abs(sg.RFPower + project.Signal.SignalPathGain - actualAmpl) > 10.0)
                result.hasRFConnection = false;

            // Step 2 - check below the CW freq and see if the peak is at least 20 dB higher
            if (result.hasRFConnection)
            {
                // With single sweep mode the marker reads from the trace already captured, so no
                // new sweep is needed here.
                sa.MarkerPosition = testFreqAbs - 800e3;  // use 800 KHz so that it will be away from attenuator and spurs
                double ampl = sa.MarkerValue;
                if ((actualAmpl - ampl) < 20.0)
                    result.hasRFConnection = false;
            }

            // Step 3 - if signal generator or analyzer have external ref then do the final 2 steps
            if (result.hasRFConnection)
            {
                // Without an external reference on either side the two cannot share one, so the
                // narrow check is skipped.
                if ((sg.RFExternalReference == false) && (sa.RFExternalReference == false))
                {
                    result.hasRFReference = false;
                }
                else
                {
                    // Step 4 - sweep with a 100 Hz span and see if there is a tight correlation (10 Hz) between that and the CW frequency
                    sa.Span = 100.0;
                    sa.RBW = 30.0;
                    sa.VBW = 30.0;
                    sa.Sweep();
                    sa.MarkerPeakSearch();
                    actualFreq = sa.MarkerPosition;
                    actualAmpl = sa.MarkerValue;
                    if (Math.Abs(actualFreq - testFreqAbs) > 10.0)
                        result.hasRFReference = false;
                    if (Math.Abs(sg.RFPower + project.Signal.SignalPathGain - actualAmpl) > 10.0)
                        result.hasRFReference = false;
                }
            }
            else
            {
                result.hasRFReference = false;
            }

            // Step 5 - shift the signal by 100 KHz, see if the new freq follows the new CW freq and if the power is within 10 dB
            if (result.hasRFConnection && result.hasRFReference && project.Signal.FrequencyShift != 0.0)
            {
                // Step 5 runs only when a shift is set, since otherwise there is no offset path to
                // test.
                sg.RFFrequency = sg.RFFrequency + 100e3;
                double newCenter = Math.Abs(sg.RFFrequency + project.Signal.FrequencyShift);
                sa.CenterFrequency = newCenter;
                sa.Sweep();
                sa.MarkerPeakSearch();
                actualFreq = sa.MarkerPosition;
                actualAmpl = sa.MarkerValue;
                if (Math.Abs(actualFreq - newCenter) > 10.0)
                    result.mixerWorks = false;
                if (Math.Abs(sg.RFPower + project.Signal.SignalPathGain - actualAmpl) > 10.0)
                    result.mixerWorks = false;
            }

            // Restore and remove the saved states; this runs on every path through the test, as
            // all steps fall through to here.
            sg.LoadState(8, 51);
            sg.DeleteState(8, 51);
            sa.LoadState(@"NPRSAVED.STA");
            sa.DeleteState(@"NPRSAVED.STA");

            return result;
        }

        private bool IsModelSupported(SpectrumAnalyzer sa)
        {
           if (sa == null)
               return false;
           
           if( SpectrumAnalyzer.IsPSA(sa.Model))
               return true;
           
           return false;
        }

        private bool HasCompatibleFirmware(SpectrumAnalyzer sa)
        {
            if (sa == null)
                return false;
           
            // Firmware at or above A.04.05 is accepted.
            return sa.CompareFirmware("A.04.05") >= 0;
        }
    }
}
