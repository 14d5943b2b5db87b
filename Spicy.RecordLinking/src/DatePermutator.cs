/*
 * Produces fuzzy string keys for a date of birth, modelling common keying mistakes. Permute
 * formats the date as MM/dd/yyyy in the invariant culture and adds a day/month swap. It then adds
 * shifted dates for a wrong year, decade, month or day, and finally copies with one digit masked
 * as 'x'. The exact form scores 1.0, masked copies 0.78, and every shifted or swapped form 0.65.
 * GetNthDecimalDigit reads the year and day digits that decide which shifts apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{

    public class DatePermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            // A null value gives a null DateTime?, so no keys; a boxed value of another type fails
            // the unboxing cast. Years before 1800 also yield nothing.
            DateTime? date = (DateTime?)val;
            if (!date.HasValue || date.Value.Year < 1800)
            {
                return new PlainTextPermutation[0];
            }

            List<PlainTextPermutation> perms = new List<PlainTextPermutation>();

            perms.Add(new PlainTextPermutation(date.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 1.0M));
            perms.Add(new PlainTextPermutation(date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), 0.65M));

            int digit = 0;

            // transpose a year
            digit = DatePermutator.GetNthDecimalDigit(date.Value.Year, 0);
            // A last year digit of 0 or 9 adds the swap between those digits (1990 gives 1999,
            // 1989 gives 1980). Every year also gets ±1.
            if (digit == 0)
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(9).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            else if (digit == 9)
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(-9).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            // AddYears on 29 February into a non-leap year lands on 28 February.
            perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));

            // transpose a digit
            digit = DatePermutator.GetNthDecimalDigit(date.Value.Year, 1);
            // A tens digit of 0 or 9 pairs ±10 with a ±90 jump that swaps that digit. For example,
            // 1905 gives 1915 and 1995, and 1990 gives 1980 and 1900.
            if (digit == 0)
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(10).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(90).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            else if (digit == 9)
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(-10).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(-90).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            else
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(10).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddYears(-10).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }

            // transpose a month
            if (date.Value.Month == 12)
            {
                // December only steps back and January only steps forward, so the shifted month
                // stays in the same year.
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddMonths(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            else if (date.Value.Month == 1)
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddMonths(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }
            else
            {
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddMonths(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                perms.Add(new PlainTextPermutation(new DateTime(date.Value.Ticks).AddMonths(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
            }

            // transpose a day
            DateTime tAddDay = new DateTime(date.Value.Ticks).AddDays(1);
            // Day shifts of ±1 and ±10 are kept only when they stay in the same month; the 31st
            // plus one day is dropped.
            if (tAddDay.Month == date.Value.Month) { perms.Add(new PlainTextPermutation(tAddDay.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M)); }

            DateTime tSubDay = new DateTime(date.Value.Ticks).AddDays(-1);
            if (tSubDay.Month == date.Value.Month) { perms.Add(new PlainTextPermutation(tSubDay.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M)); }

            DateTime tAddTenth = new DateTime(date.Value.Ticks).AddDays(10);
            if (tAddTenth.Month == date.Value.Month) { perms.Add(new PlainTextPermutation(tAddTenth.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M)); }

            DateTime tSubTenth = new DateTime(date.Value.Ticks).AddDays(-10);
            if (tSubTenth.Month == date.Value.Month) { perms.Add(new PlainTextPermutation(tSubTenth.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M)); }

            digit = DatePermutator.GetNthDecimalDigit(date.Value.Day, 0);
            // A day ending in 0 adds 9 (10 → 19, 20 → 29), and one ending in 9 subtracts 9 (19 →
            // 10). The 30th and the 9th would leave the month, so they add nothing.
            if (digit == 0)
            {
                DateTime tAdd = new DateTime(date.Value.Ticks).AddDays(9);
                if (tAdd.Month == date.Value.Month)
                {
                    perms.Add(new PlainTextPermutation(tAdd.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                }
            }
            else if (digit == 9)
            {
                DateTime tSub = new DateTime(date.Value.Ticks).AddDays(-9);
                if (tSub.Month == date.Value.Month)
                {
                    perms.Add(new PlainTextPermutation(tSub.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0.65M));
                }
            }

            // Positions 0, 1, 3, 4, 8 and 9 hold the month digits, the day digits and the last two
            // year digits. So 03/15/1984 yields x3/15/1984 through 03/15/198x.
            char[] partial = date.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture).ToCharArray();

            int[] indices = new int[] { 0, 1, 3, 4, 8, 9 };
            foreach (int index in indices)
            {
                char original = partial[index];
                partial[index] = 'x';
                perms.Add(new PlainTextPermutation(new string(partial), 0.78M));
                // Restoring the character leaves exactly one masked position in each key.
                partial[index] = original;
            }

            return perms.ToArray();
        }

        /// <summary>
        /// Returns the decimal digit n places from the right; for n = 1, 1984 % 100 / 10 gives 8.
        /// </summary>
        public static int GetNthDecimalDigit(int number, byte n)
        {
            if (n < 0)
            {
                throw new ArgumentException("n");
            }
            return number % (int)Math.Pow(10, (n + 1)) / (int)Math.Pow(10, (n));
        }
    }
}
