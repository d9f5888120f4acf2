using System;
using System.Collections.Generic;
using System.Text;

namespace Json
{
  static class Extensions
  {
    /// <summary>
    /// Generates a sequence of integral numbers within a specified range.
    /// </summary>
    /// <param name="start">The value of the first integer in the sequence.</param>
    /// <param name="count">The number of sequential integers to generate.</param>
    /// <returns>An IEnumerable<int> that contains a range of sequential integral numbers.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <para><paramref name="count"/> is less than 0.</para>
    /// <para>-or-</para>
    /// <para><paramref name="start"/> + <paramref name="count"/> -1 is larger than <see cref="Int32.MaxValue"/>.</para>
    /// </exception>
    public static IEnumerable<int> Range(int start, int count)
    {
      if (count < 0)
        throw new ArgumentOutOfRangeException("count", count, null);

      // The sum is computed as a long so that start + count cannot wrap around. The loop's int
      // counter only stays valid because the last value is kept below Int32.MaxValue.
      long end = (long)start + count;
      if (end - 1 >= Int32.MaxValue) //Because Int32 is inclusive this really needs to be MaxValue - 1;
        throw new ArgumentOutOfRangeException("count", count, null);

      // The checks run here, when Range is called, because the iterator body only runs on first
      // enumeration.
      return RangeYield(start, end);
    }

    private static IEnumerable<int> RangeYield(int start, long end)
    {
      for (int i = start; i < end; ++i)
        yield return i;
    }

    /// <summary>
    /// Appends INDENT_STRING once per element. The element values themselves are ignored.
    /// </summary>
    public static void ForEach(IEnumerable<int> ie, StringBuilder sb, string INDENT_STRING)
    {
      foreach (int i in ie)
      {
        sb.Append(INDENT_STRING);
      }
    }
  }
}
