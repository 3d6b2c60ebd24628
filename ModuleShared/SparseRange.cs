using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModuleShared
{
    /// <summary>
    /// A sparse range of values that can store any integer, in or out of order.
    /// </summary>
    /// <remarks>Creates a new Sparse Range</remarks>
    public class SparseRange : IEnumerable<int>
    {
        /// <summary>
        /// Kept sorted and free of duplicates, so BinarySearch in Add, Remove, Contains and Next
        /// stays valid.
        /// </summary>
        private readonly List<int> Ranges = new List<int>();

        /// <summary>
        /// Creates a new Sparse Range
        /// </summary>
        public SparseRange() { }

        /// <summary>
        /// Creates a new Sparse Range
        /// </summary>
        /// <param name="Lower">Lower bound</param>
        /// <param name="Upper">Upper bound</param>
        public SparseRange(int Lower, int Upper)
        {
            this.AddRange(Lower, Upper);
        }

        /// <summary>
        /// Adds a range of numbers
        /// </summary>
        /// <param name="Lower">Lower bound</param>
        /// <param name="Upper">Upper bound</param>
        /// <remarks>If bounds are the same as other ranges, intentionally ignored.</remarks>
        public void AddRange(int Lower, int Upper)
        {
            // The second check can never fire once the first passes, because the two conditions
            // are the same.
            if (Lower > Upper)
                throw new ArgumentOutOfRangeException(nameof(Lower), "Lower must be less than or equal to Upper.");
            if (Upper < Lower)
                throw new ArgumentOutOfRangeException(nameof(Upper), "Upper must be greater than or equal to Lower.");

            // Values are stored one by one, so AddRange(1, 1000000) inserts a million entries.
            for (int i = Lower; i <= Upper; i++)
                this.InsertInOrder(i);
        }

        /// <summary>
        /// Adds a single number
        /// </summary>
        /// <remarks>If this number is already in the range it won't be duplicated.</remarks>
        public void Add(int Item)
        {
            InsertInOrder(Item);
        }

        private void InsertInOrder(int Item)
        {
            int index = Ranges.BinarySearch(Item);
            // A negative BinarySearch result is the complement of the insertion point; an existing
            // value is left as is, so there are no duplicates.
            if (index < 0)
                Ranges.Insert(~index, Item);
        }

        /// <summary>
        /// Removes a range of numbers
        /// </summary>
        /// <param name="Lower">Lower bound</param>
        /// <param name="Upper">Upper bound</param>
        /// <remarks>If bounds are the same as other ranges, only the overlapping range is removed.</remarks>
        public void RemoveRange(int Lower, int Upper)
        {
            if (Lower > Upper)
                throw new ArgumentOutOfRangeException(nameof(Lower), "Lower must be less than or equal to Upper.");
            if (Upper < Lower)
                throw new ArgumentOutOfRangeException(nameof(Upper), "Upper must be greater than or equal to Lower.");

            for (int i = Lower; i <= Upper; i++)
                Remove(i);
        }

        /// <summary>
        /// Removes a specific number
        /// </summary>
        /// <param name="Item">Number to be removed</param>
        /// <remarks>If the number isn't present, intentionally ignored.</remarks>
        public void Remove(int Item)
        {
            int index = Ranges.BinarySearch(Item);
            if (index >= 0)
                Ranges.RemoveAt(index);
        }

        /// <summary>
        /// Clears all ranges.
        /// </summary>
        public void Clear()
        {
            Ranges.Clear();
        }

        /// <summary>
        /// Parses a string and adds the numbers to this Sparse Range
        /// </summary>
        /// <param name="Input">A single number, or a range string in the form of lower-upper</param>
        /// <returns>If the string was absolutely valid</returns>
        public bool TryAddRange(string Input)
        {
            if (string.IsNullOrWhiteSpace(Input))
                return false;

            // ":" and "-" are both range separators, so a leading minus is consumed and "-5"
            // parses as 5, and "-5-3" as the range 5 to 3, which is then rejected.
            var parts = Input.Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1)
            {
                if (!int.TryParse(parts[0], out int single))
                    return false;

                this.Add(single);
                return true;
            }
            else if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out int lower))
                    return false;
                if (!int.TryParse(parts[1], out int upper))
                    return false;

                // Checked here so a reversed range returns false instead of AddRange throwing.
                if (lower > upper)
                    return false;

                this.AddRange(lower, upper);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a string and adds the numbers to this Sparse Range
        /// </summary>
        /// <param name="Input">Mulitiple ranges separated by a semicolon</param>
        /// <returns>If the string was absolutely valid</returns>
        public bool TryAddRanges(string Input)
        {
            if (string.IsNullOrWhiteSpace(Input))
                return false;

            // ";" and "," both separate entries, e.g. "1-3;7,10:12" adds 1,2,3,7,10,11,12.
            var commaRanges = Input.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var range in commaRanges)
            {
                var parts = range.Trim().Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 2 || parts.Length == 0)
                {
                    // Entries before the first invalid one are already added, so a false result
                    // can leave the range partly changed.
                    return false;
                }
                else if (parts.Length == 2)
                {
                    if (!int.TryParse(parts[0], out int lower))
                        return false;
                    if (!int.TryParse(parts[1], out int upper))
                        return false;

                    if (lower > upper)
                        return false;

                    this.AddRange(lower, upper);
                }
                else if (parts.Length == 1)
                {
                    if (!int.TryParse(parts[0], out int single))
                        return false;

                    this.Add(single);
                }
            }
            return true;
        }

        /// <summary>
        /// Parses a string and removes the specified numbers from this Sparse Range
        /// </summary>
        /// <param name="Input">Mulitiple ranges separated by a semicolon</param>
        /// <returns>If the string was absolutely valid</returns>
        public bool TryRemoveRanges(string Input)
        {
            if (string.IsNullOrWhiteSpace(Input))
                return false;

            // As with adding, an invalid entry stops processing after earlier entries have already
            // been removed.
            var commaRanges = Input.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var range in commaRanges)
            {
                var parts = range.Trim().Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 2 || parts.Length == 0)
                {
                    return false;
                }
                else if (parts.Length == 2)
                {
                    if (!int.TryParse(parts[0], out int lower))
                        return false;
                    if (!int.TryParse(parts[1], out int upper))
                        return false;

                    if (lower > upper)
                        return false;

                    this.RemoveRange(lower, upper);
                }
                else if (parts.Length == 1)
                {
                    if (!int.TryParse(parts[0], out int single))
                        return false;

                    this.Remove(single);
                }
            }
            return true;
        }

        /// <summary>
        /// Parses a string and adds the numbers to this Sparse Range
        /// </summary>
        /// <param name="s">Multiple ranges separated by a semicolon</param>
        /// <param name="result">The Sparse Range</param>
        /// <returns>If the string was absolutely valid</returns>
        public static bool TryParse(string s, out SparseRange result)
        {
            // A fresh instance is used so that a failed parse never hands back a partial result.
            result = null;

            if (string.IsNullOrWhiteSpace(s))
                return false;

            var parsedValue = new SparseRange();
            if (parsedValue.TryAddRanges(s))
            {
                result = parsedValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds ranges from another Sparse Range
        /// </summary>
        /// <param name="other">The Sparse Range to union</param>
        public void AddRanges(SparseRange other)
        {
            ArgumentNullException.ThrowIfNull(other, nameof(other));

            foreach (int i in other)
            {
                this.Add(i);
            }
        }

        /// <summary>
        /// Removes all numbers contained in the input
        /// </summary>
        /// <param name="ToRemove">Numbers to be removed</param>
        public void RemoveAll(IEnumerable<int> ToRemove)
        {
            // Compacts in place: the kept items are shifted forward and the tail is trimmed in one
            // call, so sorted order is preserved.
            int writeIndex = 0;
            int count = this.Ranges.Count;

            for (int readIndex = 0; readIndex < count; readIndex++)
            {
                int item = this.Ranges[readIndex];
                // Contains runs against the input for every stored value; a HashSet input keeps
                // each check constant time.
                if (!ToRemove.Contains(item))
                {
                    if (writeIndex != readIndex)
                        this.Ranges[writeIndex] = item;
                    writeIndex++;
                }
            }

            if (writeIndex < count)
                this.Ranges.RemoveRange(writeIndex, count - writeIndex);
        }

        /// <summary>
        /// Tests if a given number is contained in the Sparse Range
        /// </summary>
        /// <param name="Number">The number to check</param>
        /// <returns>If the number exists in the range</returns>
        public bool Contains(int Number)
        {
            int index = this.Ranges.BinarySearch(Number);

            return index >= 0;
        }

        /// <summary>
        /// Gets the next following number in the sequence, stopping at the last number. If the number isn't in the set, the next following number is returned.
        /// </summary>
        /// <param name="Start">The start number to search</param>
        /// <returns>The next contained number in the sequence after the given number, -1 if none exists</returns>
        public int Next(int Start)
        {
            // Returns -1 both when nothing follows and as a real absence marker, so -1 cannot be
            // told apart if the range itself holds -1.
            int index = this.Ranges.BinarySearch(Start);
            if (index >= 0)
            {
                // Exact match found
                if (index < this.Ranges.Count - 1)
                {
                    return this.Ranges[index + 1];
                }
            }
            else
            {
                // No exact match, but we can find where Start would be inserted
                index = ~index;
                if (index < this.Ranges.Count)
                {
                    return this.Ranges[index];
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// An enumerator that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<int> GetEnumerator()
        {
            return this.Ranges.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// An enumerator that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
		
        /// <summary>
        /// Converts this SparseRange to string format
        /// </summary>
        /// <returns>The range in string form</returns>
        public override string ToString()
        {
            if (this.Ranges.Count == 0)
                return string.Empty;

            StringBuilder output = new StringBuilder();
            int runStart = this.Ranges[0];

            for (int i = 0; i < this.Ranges.Count; i++)
            {
                int current = this.Ranges[i];
                // This List.Contains is a linear scan per element, making ToString quadratic for
                // large ranges.
                bool hasNext = this.Ranges.Contains(current + 1);

                if (!hasNext)
                {
                    // End of a contiguous run
                    if (current > runStart)
                        output.Append($"{runStart}:{current}"); // Range
                    else
                        output.Append(current); // Single number

                    if (i < this.Ranges.Count - 1)
                    {
                        output.Append(';'); // Separator for next ranges
                        runStart = this.Ranges[i + 1]; // Start a new run
                    }
                }
            }

            return output.ToString();
        }
    }
}
