/*
 * Wraps a finite double as a JSON number value. Every integral constructor and implicit conversion
 * leads into the double constructor, which rejects infinities and NaN, so each instance holds one
 * finite value set at creation. Writing, equality, hashing and comparison all work on that single
 * double, and the explicit conversions read it back out after a null check.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Json
{
   [DebuggerDisplay ("{_value}")]
   [Serializable]
   public sealed class JsonNumber :
      JsonTypeSkeleton,
      IJsonNumber
   {
      #region Поля

      /// <summary>
      /// Assigned only in the constructor, so no member shown here can alter an instance, including
      /// the shared static instances below.
      /// </summary>
      private double _value;
      #endregion

      #region Конструкторы

      public JsonNumber (byte value)
         : this ((double) value)
      {
      }

      public JsonNumber (sbyte value)
         : this ((double) value)
      {
      }

      public JsonNumber (short value)
         : this ((double) value)
      {
      }

      public JsonNumber (ushort value)
         : this ((double) value)
      {
      }

      public JsonNumber (int value)
         : this ((double) value)
      {
      }

      public JsonNumber (uint value)
         : this ((double) value)
      {
      }

      public JsonNumber (long value)
         : this ((double) value)
      {
      }

      /// <summary>
      /// Large long and ulong values are rounded to the nearest double, e.g. 9007199254740993
      /// becomes 9007199254740992.
      /// </summary>
      public JsonNumber (ulong value)
         : this ((double) value)
      {
      }

      public JsonNumber (double value)
         : base (JsonTypeCode.Number)
      {
         // Infinity and NaN have no JSON literal. Excluding NaN also keeps Equals reflexive, since
         // NaN == NaN is false.
         if (double.IsInfinity (value) || double.IsNegativeInfinity (value) || double.IsNaN (value))
         {
            throw new ArgumentOutOfRangeException ("value");
         }
         _value = value;
      }
      #endregion

      #region Свойства

      public double Value
      {
         get { return _value; }
      }
      #endregion

      #region Переопределенные методы

      public override void Write (IJsonWriter writer)
      {
         if (writer == null)
         {
            throw new ArgumentNullException ("writer");
         }
         // Invariant formatting keeps the decimal separator as '.', e.g. 1.5 is written as "1.5"
         // even under a culture that would print "1,5".
         writer.WriteValue (ToString ());
      }

      public override string ToString ()
      {
         return Value.ToString (CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Unlike ToString(), this follows the caller's provider, so its text can differ from what
      /// Write emits.
      /// </summary>
      public string ToString (string format, IFormatProvider formatProvider)
      {
         return Value.ToString (format, formatProvider);
      }

      public override bool Equals (object obj)
      {
         if (obj == null)
         {
            return false;
         }
         // Requires an exact type match, so other IJsonNumber implementations are rejected here;
         // Equals(IJsonNumber) compares those by value instead.
         if (obj.GetType () != GetType ())
         {
            return false;
         }
         return Equals ((JsonNumber) obj);
      }

      public bool Equals (JsonNumber other)
      {
         // Uses == on doubles, so 0.0 and -0.0 count as equal.
         return other != null && Value == other.Value;
      }

      public bool Equals (IJsonNumber other)
      {
         return other != null && Value == other.Value;
      }

      public bool Equals (double other)
      {
         return Value == other;
      }

      public int CompareTo (JsonNumber other)
      {
         // A null argument yields -1, so in a sort a non-null number orders before null.
         if (other == null)
         {
            return -1;
         }
         return Value.CompareTo (other.Value);
      }

      public int CompareTo (IJsonNumber other)
      {
         if (other == null)
         {
            return -1;
         }
         return Value.CompareTo (other.Value);
      }

      public int CompareTo (double other)
      {
         return Value.CompareTo (other);
      }

      public override int GetHashCode ()
      {
         return Value.GetHashCode ();
      }
      #endregion

      #region Статические поля

      /// <summary>
      /// MinValue is the most negative finite double, not the smallest positive one.
      /// </summary>
      public static readonly JsonNumber Zero = new JsonNumber (0);
      public static readonly JsonNumber MinValue = new JsonNumber (double.MinValue);
      public static readonly JsonNumber MaxValue = new JsonNumber (double.MaxValue);
      #endregion

      #region Статические методы
#pragma warning disable 0108

      /// <summary>
      /// Both null or the same reference gives true, and exactly one null gives false.
      /// ReferenceEquals is used so these checks do not re-enter the overloaded == below.
      /// </summary>
      public static bool Equals (JsonNumber a, JsonNumber b)
      {
         if (ReferenceEquals (a, b))
         {
            return true;
         }
         if (ReferenceEquals (a, null) || ReferenceEquals (b, null))
         {
            return false;
         }
         return a.Value == b.Value;
      }
      #endregion

      #region Операторы

      /// <summary>
      /// Routing through the static Equals lets null comparisons, including the checks in the
      /// explicit conversions, run without recursion.
      /// </summary>
      public static bool operator == (JsonNumber a, JsonNumber b)
      {
         return Equals (a, b);
      }

      public static bool operator != (JsonNumber a, JsonNumber b)
      {
         return !Equals (a, b);
      }

      // implicit
      public static implicit operator JsonNumber (byte value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (sbyte value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (short value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (ushort value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (int value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (uint value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (long value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (ulong value)
      {
         return new JsonNumber (value);
      }

      public static implicit operator JsonNumber (double value)
      {
         return new JsonNumber (value);
      }

      /// <summary>
      /// Неявное преобразование JsonNull в JsonNumber
      /// </summary>
      /// <param name="value">Преобразуемый JsonNull</param>
      /// <returns>Результат приведения</returns>
      public static implicit operator JsonNumber (JsonNull value)
      {
         // Maps any JsonNull to a null reference, so assigning a JsonNull to a JsonNumber variable
         // yields null rather than a number.
         return null;
      }

      // explicit
      public static explicit operator double (JsonNumber value)
      {
         // Each explicit conversion below rejects null with ArgumentNullException before reading
         // Value.
         if (value == null)
            throw new ArgumentNullException ();
         return value.Value;
      }

      public static explicit operator byte (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         // Narrowing casts truncate toward zero, e.g. 2.7 becomes 2 and -2.7 becomes -2. In an
         // unchecked context, a value outside the target range, such as 300.0 here or -1.0 for
         // uint, gives an unspecified result.
         return (byte) value.Value;
      }

      public static explicit operator sbyte (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (sbyte) value.Value;
      }

      public static explicit operator short (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (short) value.Value;
      }

      public static explicit operator ushort (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (ushort) value.Value;
      }

      public static explicit operator int (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (int) value.Value;
      }

      public static explicit operator uint (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (uint) value.Value;
      }

      public static explicit operator long (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (long) value.Value;
      }

      public static explicit operator ulong (JsonNumber value)
      {
         if (value == null)
            throw new ArgumentNullException ();
         return (ulong) value.Value;
      }
      #endregion
   }
}
