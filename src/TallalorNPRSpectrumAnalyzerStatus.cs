namespace Agilent.SYVOTOR.NPR
{
    /// <summary>
    /// Result of the system test between signal generator and spectrum analyzer.
    /// </summary>
    public struct TallalorNPRSpectrumAnalyzerStatus {
        /// <summary>
        /// Flag indicating if an RF connection was found.
        /// </summary>
       public bool hasRFConnection;
       /// <summary>
       /// Flag indicating if a common frequency reference was found.
       /// </summary> 
       public bool hasRFReference;
       /// <summary>
       /// Flag indicating if the shifted signal followed the frequency change.
       /// </summary> 
       public bool mixerWorks;
    }
}
