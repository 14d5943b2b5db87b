/*
 * Maps a demographic field name to the permutator that generates its fuzzy match keys. Enumerated
 * fields and unknown names get exact matching, and the date of birth gets date shifts. Names get
 * composites of transposition, bigram, character, phonetic and removal permutators. Identifiers
 * get numeric variants, and address parts get a smaller string chain. The compact flag reaches
 * only the bigram-based permutators.
 */
using System;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class PermutatorFactory
    {
        public PermutatorFactory()
        {
            // The factory creates one nickname permutator and shares it with every FirstName
            // composite it returns.
            _nicknamePermutator = new NicknamePermutator();
        }

        /// <summary>
        /// Creates the permutator for the named demographic field.
        /// </summary>
        /// <param name="name">The type of permutator to create</param>
        /// <param name="compact"></param>
        /// <returns>The requested type</returns>
        public IPermutator Create(string name, bool compact)
        {
            // Matching is case-sensitive; a null or unrecognised name falls to the default exact
            // permutator rather than failing.
            switch (name)
            {
                //Enum type, not perms
                case "Gender":
                case "Race":
                    return new ExactPermutator();
                case "DOB":
                    // DatePermutator unboxes its input, so the DOB value must be a DateTime or
                    // null.
                    return new DatePermutator();

                case "LastName":
                    {
                        CompositePermutator lastNamePermutator = new CompositePermutator();
                        lastNamePermutator.AddPermutator(new TranspositionPermutator());
                        lastNamePermutator.AddPermutator(new NameBigramPermutator(compact));
                        lastNamePermutator.AddPermutator(new NameIgnoreCharactersPermutator());
                        lastNamePermutator.AddPermutator(new NamePhoneticPermutator());
                        lastNamePermutator.AddPermutator(new RemoveCharactersPermutator());
                        return lastNamePermutator;
                    }

                case "FirstName":
                    {
                        CompositePermutator firstNamePermutator = new CompositePermutator();
                        // First names also try nicknames, added ahead of the same chain used for
                        // last names.
                        firstNamePermutator.AddPermutator(_nicknamePermutator);
                        firstNamePermutator.AddPermutator(new TranspositionPermutator());
                        firstNamePermutator.AddPermutator(new NameBigramPermutator(compact));
                        firstNamePermutator.AddPermutator(new NameIgnoreCharactersPermutator());
                        firstNamePermutator.AddPermutator(new NamePhoneticPermutator());
                        firstNamePermutator.AddPermutator(new RemoveCharactersPermutator());
                        return firstNamePermutator;
                    }

                case "MiddleName":
                    // Middle names add an initial key on top of the last-name chain.
                    return new MiddleNamePermutator(compact);

                case "SSN":
                case "LastFourSSN":
                case "MedicaidID":
                case "PhoneNumber":
                    {
                        CompositePermutator numericPermutator = new CompositePermutator();
                        // These fields get digit-oriented variants only (swaps, ignored characters
                        // and off-by-one digits), with no bigram or phonetic keys.
                        numericPermutator.AddPermutator(new NumericTranspositionPermutator());
                        numericPermutator.AddPermutator(new NumericIgnoreCharactersPermutator());
                        numericPermutator.AddPermutator(new NumericOffByOnePermutator());
                        return numericPermutator;
                    }

                case "StreetNumber":
                case "StreetName":
                case "StreetType":
                case "UnitNumber":
                case "POBoxNumber":
                case "PostalCode":
                case "City":
                case "State":
                    {
                        CompositePermutator stringPermutator = new CompositePermutator();
                        // Address parts get swaps, ignored characters and single deletions, with
                        // no bigram, phonetic or nickname keys.
                        stringPermutator.AddPermutator(new TranspositionPermutator());
                        stringPermutator.AddPermutator(new NameIgnoreCharactersPermutator());
                        stringPermutator.AddPermutator(new RemoveCharactersPermutator());
                        return stringPermutator;
                    }

                default:
                    return new ExactPermutator();
            }
        }

        private NicknamePermutator _nicknamePermutator;
     }
}
