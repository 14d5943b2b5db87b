/*
 * Maps a field name to a standardizer pipeline. Every pipeline it builds shares one garbage-value
 * standardizer and one street standardizer. Each call creates new composite objects, but any state
 * held in the two shared pieces is shared by all of them. Order inside each composite matters:
 * most pipelines reshape first and then garbage-check the result, while Street checks for garbage
 * before the street standardizer runs.
 */
using Spicy.Standardization.Configuration;

namespace Spicy.Standardization
{
    public class StandardizerFactory
    {
        private GarbageValueStandardizer _garbageValueStandardizer;
        private MultipleFieldCombiningStreetStandardizerWrapper _streetStandardizer;

        public StandardizerFactory(GarbageValueConfiguration garbageValueConfiguration)
        {
            _garbageValueStandardizer = new GarbageValueStandardizer(garbageValueConfiguration);
            _streetStandardizer = new MultipleFieldCombiningStreetStandardizerWrapper();
        }

        public IStandardizer Create(string name)
        {
            // Names match exactly and case-sensitively, so any unlisted name, such as "dob", gets
            // the default alphanumeric pipeline.
            switch (name)
            {
                // DobStandardizer only validates a date of birth; it never reshapes it.
                case "DOB":
                    return new DobStandardizer(_garbageValueStandardizer);

                case "MedicaidID":
                    var medicaidIDstandardizer = new CompositeStandardizer();
                    medicaidIDstandardizer.AddStandardizer(new NumericStandardizer());
                    medicaidIDstandardizer.AddStandardizer(_garbageValueStandardizer);
                    return medicaidIDstandardizer;

                // The LastFourSSN field this emits has a different value from the SSN, so
                // OutputFieldGenerator re-queues it and it then passes through the LastFourSSN
                // case below.
                case "SSN":
                    return new SsnStandardizer(_garbageValueStandardizer);

                case "LastFourSSN":
                    var lastFourSsnStandardizer = new CompositeStandardizer();
                    lastFourSsnStandardizer.AddStandardizer(new NumericStandardizer());
                    // This repeats the SSN padding before trimming, so a last-four value goes
                    // through the same steps as a full SSN.
                    lastFourSsnStandardizer.AddStandardizer(new PaddingStringStandardizer(StringDirection.Left, 9, '0'));
                    lastFourSsnStandardizer.AddStandardizer(new TrimmingStringStandardizer(StringDirection.Right, 4));
                    lastFourSsnStandardizer.AddStandardizer(_garbageValueStandardizer);
                    return lastFourSsnStandardizer;

                // MRN values skip the garbage check entirely and pass through as given.
                case "MRN":
                    return new PassthroughStandardizer();

                case "Street":
                    var streetStandardizer = new CompositeStandardizer();
                    // The garbage check runs first here, so the shared street standardizer only
                    // sees values that passed it.
                    streetStandardizer.AddStandardizer(_garbageValueStandardizer);
                    streetStandardizer.AddStandardizer(_streetStandardizer);
                    return streetStandardizer;

                case "PostalCode":
                    var postalCodeStandardizer = new CompositeStandardizer();
                    postalCodeStandardizer.AddStandardizer(new PostalCodeStandardizer());
                    postalCodeStandardizer.AddStandardizer(_garbageValueStandardizer);
                    return postalCodeStandardizer;

                case "PhoneNumber":
                    var phoneNumberStandardizer = new CompositeStandardizer();
                    phoneNumberStandardizer.AddStandardizer(new SimplePhoneNumberStandardizer());
                    phoneNumberStandardizer.AddStandardizer(_garbageValueStandardizer);
                    return phoneNumberStandardizer;

                // All three name fields share this pipeline shape, but each call builds a new
                // NameStandardizer.
                case "FirstName":
                case "LastName":
                case "MiddleName":
                    var nameStandardizer = new CompositeStandardizer();
                    nameStandardizer.AddStandardizer(new NameStandardizer());
                    nameStandardizer.AddStandardizer(_garbageValueStandardizer);
                    return nameStandardizer;

                // Any unlisted name is made alphanumeric first and then garbage-checked.
                default:
                    var standardizer = new CompositeStandardizer();
                    standardizer.AddStandardizer(new AlphaNumericStandardizer());
                    standardizer.AddStandardizer(_garbageValueStandardizer);
                    return standardizer;
            }
        }
    }
}
