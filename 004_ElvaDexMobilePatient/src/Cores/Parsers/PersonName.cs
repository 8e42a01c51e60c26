/*
 * Parses a caret-separated name into family, given, middle, prefix and suffix, in that order.
 * Parts that are missing stay null, and anything after the fifth part is ignored. FullName builds
 * "Family, Given Middle" when a middle part exists and "Family, Given" otherwise, and it never
 * uses prefix or suffix.
 */
using System;

namespace ElvaDex.Mobile.Patient.Cores.Parsers
{
    public class PersonName
    {
        private string[] stringValues;

        public string FamilyName { get; private set; }
        public string GivenName { get; private set; }
        public string MiddleName { get; private set; }
        public string Prefix { get; private set; }
        public string Suffix { get; private set; }

        public string FullName
        {
            get
            {
                if (stringValues != null)
                {
                    // Examples: "A^B^C" gives "A, B C"; "A^B" gives "A, B"; "A" alone gives "A, "
                    // because the null GivenName joins as empty.
                    if (stringValues.Length > 2 && !string.IsNullOrEmpty(stringValues[2]))
                    {
                        return FamilyName + ", " + GivenName + " " +  MiddleName;
                    }
                    else
                        return FamilyName + ", " + GivenName;
                }
                return string.Empty;
            }
        }

        public PersonName(string personName)
        {
            // A null or empty input throws a plain Exception, so callers must check before
            // constructing.
            if (string.IsNullOrEmpty(personName))
                throw new Exception("Name cannot be empty.");

            // Example: "A^B^C" splits into three parts, giving FamilyName "A", GivenName "B",
            // MiddleName "C", with Prefix and Suffix left null.
            stringValues = personName.Split(new char[] { '^' });

            if (stringValues.Length > 0)
            {
                FamilyName = stringValues[0];
                if (stringValues.Length > 1)
                {
                    GivenName = stringValues[1];
                    if (stringValues.Length > 2)
                    {
                        MiddleName = stringValues[2];
                        if (stringValues.Length > 3)
                        {
                            Prefix = stringValues[3];
                            if (stringValues.Length > 4)
                            {
                                Suffix = stringValues[4];
                            }
                        }
                    }
                }
            }
        }
    }
}
