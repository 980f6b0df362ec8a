/*
 * Matches import header items to a set of target column names, and separately maps Australian
 * state names to their abbreviations. Every header is scored against every target with an edit
 * distance that also tries expanding known acronyms in the header. The pairs are sorted by that
 * score and assigned greedily, so each header gets its best remaining target, or the do-not-import
 * header when the best score exceeds the shared threshold. The static Threshold and IgnoreCase
 * settings are read at call time, so changing them affects later calls.
 */
using Risk.Platform.DbAccess.Import;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// Holds one header–target candidate, with its score fixed at construction; sorting orders
    /// candidates by ascending distance.
    /// </summary>
    public class Pair : IComparable<Pair>
    {
        private bool _ignoreCase = default;
        public HeaderItem First { get; private set; }
        public string Second { get; private set; }

        public double Distance { get; private set; }

        public Pair(HeaderItem first, string second, bool ignoreCase = false)
        {
            this.First = first;
            this.Second = second;
            this._ignoreCase = ignoreCase;
            this.Distance = GetDistance();
        }

        /// <summary>
        /// Takes the lowest of three scores: the plain distance, the distance after one acronym
        /// expansion, and the distance after two expansions. Only the header side is expanded. For
        /// example, header "tiv" against "total_insured_value" scores 0 once "tiv" is expanded.
        /// </summary>
        private double GetDistance()
        {
            double dist = double.MaxValue;

            if (_ignoreCase)
            {
                dist = ClosestString.WeightedEditDistance(First.Header.ToLower(), Second.ToLower());
            }
            else
            {
                dist = ClosestString.WeightedEditDistance(First.Header, Second);
            }

            var header = _ignoreCase ? First.Header.ToLower() : First.Header;
            var second = _ignoreCase ? Second.ToLower() : Second;
            // Replace works on substrings, not whole words, so "ti" also rewrites the start of
            // "tiv". Taking the minimum keeps whichever variant scores best.
            foreach (var acronym in _acronyms)
            {
                dist = Math.Min(dist, ClosestString.WeightedEditDistance(header.Replace(acronym.Key, acronym.Value), second));

                // Includes the case where nextAcronym equals acronym, which is then just a single
                // expansion repeated.
                foreach (var nextAcronym in _acronyms)
                {
                    dist = Math.Min(dist, ClosestString.WeightedEditDistance(header.Replace(acronym.Key, acronym.Value).Replace(nextAcronym.Key, nextAcronym.Value), second));
                }
            }

            return dist;
        }

        private static readonly Dictionary<string, string> _acronyms = new Dictionary<string, string>()
            {
                { "ti", "total_insured" },
                { "gu", "ground_up" },
                { "tiv", "total_insured_value" },
                { "iv", "insured_value" },
                { "bi", "business_interruption" },
                { "tsi", "total_sum_insured" },
                { "si", "sum_insured" },
                { "lob", "line_of_business" }
            };

        public override bool Equals(object obj)
        {
            return obj.GetType() == typeof(Pair) 
                && ((Pair)obj).First.Header == this.First.Header 
                && ((Pair)obj).Second == this.Second;
        }

        public override int GetHashCode()
        {
            return this.First.GetHashCode() ^ this.Second.GetHashCode();
        }

        public int CompareTo(Pair other)
        {
            return this.Distance.CompareTo(other.Distance);
        }
    }

    public static class ClosestString
    {
        /// <summary>
        /// Any candidate scoring above this is mapped to the do-not-import header rather than to a
        /// target.
        /// </summary>
        public static double Threshold = 3;
        public static bool IgnoreCase = false;

        private static readonly double _delCost = 1.0;
        private static readonly double _insCost = 1.0;
        private static readonly double _subCost = 1.0;

        /// <summary>
        /// Builds the full cross product, so the work grows as sources times targets. Each pair
        /// also runs up to 1 + n + n² distance computations, where n is the acronym count.
        /// </summary>
        public static List<Pair> DistanceTable(IEnumerable<HeaderItem> sourceList, IEnumerable<string> matchList)
        {
            var result = new List<Pair>();
            foreach (HeaderItem source in sourceList)
            {
                foreach (string target in matchList)
                {
                    result.Add(new Pair(source, target, IgnoreCase));
                }
            }
            result.Sort();

            return result;
        }

        /// <summary>
        /// Walks the candidates from lowest distance upward. A header is settled the first time it
        /// is eligible. A target may serve several headers only while their SourceItemNames do not
        /// overlap names already assigned to it. A header whose candidates are all blocked this way
        /// gets no entry.
        /// </summary>
        public static Dictionary<HeaderItem, string> ClosestMatch(IEnumerable<HeaderItem> sourceList, HashSet<string> matchList)
        {
            var table = DistanceTable(sourceList, matchList);

            var matchSet = matchList.ToDictionary(x => x, x => new List<string>());
            // ToDictionary throws if sourceList contains items that are equal under HeaderItem's
            // equality.
            var doneDict = sourceList.ToDictionary(x => x, x => false);
            var result = new Dictionary<HeaderItem, string>();

            foreach (Pair p in table)
            {
                if (!doneDict[p.First] && !matchSet[p.Second].Intersect(p.First.SourceItemNames).Any())
                {
                    // Once a header's best eligible candidate is over the threshold, the header is
                    // closed as do-not-import. Any worse candidates for it are never tried.
                    if (p.Distance > Threshold)
                    {
                        result.Add(p.First, Risk.Platform.DbAccess.Import.ImporterBase.DoNotImport.Header);
                    }
                    else
                    {
                        result.Add(p.First, p.Second);
                        matchSet[p.Second].AddRange(p.First.SourceItemNames);
                    }

                    doneDict[p.First] = true;
                }
            }

            return result.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Computes an optimal-string-alignment distance: insertions, deletions and substitutions,
        /// plus swaps of adjacent characters. With all costs at 1, "ab" against "ba" gives 1
        /// through the swap branch instead of 2. An empty side returns the other string's length.
        /// </summary>
        public static double WeightedEditDistance(string left, string right)
        {
            if (string.IsNullOrEmpty(left))
            {
                return string.IsNullOrEmpty(right) ? 0 : right.Length;
            }

            if (string.IsNullOrEmpty(right))
            {
                return string.IsNullOrEmpty(left) ? 0 : left.Length;
            }

            double sub;
            double[,] dist = new double[left.Length + 1, right.Length + 1];
            for (int i = 0; i <= dist.GetUpperBound(0); i++)
            {
                dist[i, 0] = i;
            }

            for (int j = 0; j <= dist.GetUpperBound(1); j++)
            {
                dist[0, j] = j;
            }

            for (int i = 1; i <= dist.GetUpperBound(0); i++)
                for (int j = 1; j <= dist.GetUpperBound(1); j++)
                {
                    // The comparison converts to 0 for a match and 1 for a mismatch.
                    sub = Convert.ToInt32(left[i - 1] != right[j - 1]) * _subCost;

                    dist[i, j] = Math.Min(Math.Min(
                        dist[i - 1, j] + _delCost, dist[i, j - 1] + _insCost),
                        dist[i - 1, j - 1] + sub
                    );

                    // This is the adjacent-transposition check. It reuses the cell two steps back
                    // on both axes.
                    if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                    {
                        dist[i, j] = Math.Min(dist[i, j], dist[i - 2, j - 2] + sub);
                    }
                }

            return dist[dist.GetUpperBound(0), dist.GetUpperBound(1)];
        }

        private static readonly Dictionary<string, string> StateAbbreviation = new Dictionary<string, string>()
        {
            { "New South Wales", "NSW" },
            { "Queensland", "QLD" },
            { "South Australia", "SA" },
            { "Tasmania", "TAS" },
            { "Victoria", "VIC" },
            { "Western Australia", "WA" },
            { "Northern Territory", "NT" },
            { "Australian Capital Territory", "ACT" }
        };

        /// <summary>
        /// Compares the lowercased input only with full state names, never with the abbreviations.
        /// There is no threshold, so any non-null input yields some abbreviation; for example,
        /// "Victria" is 1 away from "victoria" and returns "VIC". The strict less-than keeps the
        /// first key reached on ties.
        /// </summary>
        public static string ClosestState(string state)
        {
            double closest = double.MaxValue;
            string result = null;

            foreach (string stateFull in StateAbbreviation.Keys)
            {
                double curDist = WeightedEditDistance(stateFull.ToLower(), state.ToLower());
                if (curDist < closest)
                {
                    result = stateFull;
                    closest = curDist;
                }
            }

            return !string.IsNullOrEmpty(result) ? StateAbbreviation[result] : result;
        }
    }
}
