/*
 * Each member occupies a distinct bit, so values combine by OR into one int mask.
 */
namespace BitFieldLibrary
{
    public enum ModularityType: int
    {
        /// <summary>
        /// BitFieldHandler.isSet treats this bit as matching every other flag.
        /// </summary>
        All = 1 << 0,
        Billing = 1 << 1,
        CaseInfo = 1 <<2,
        InputOutputs = 1 <<3,
        IntraopNotes = 1<<4,
        IntraopStaff = 1<<5,
        LabValues = 1<<6,
        Medications = 1<<7,
        NSQIP = 1<<8,
        Outcomes = 1<<9,
        Patients = 1<<10,
        Physiologic = 1<<11,
        Preop = 1<<12,
        Sites = 1<<13,
        Mortality = 1 << 14
    };
    
}
