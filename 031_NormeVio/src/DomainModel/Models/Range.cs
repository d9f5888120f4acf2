/*
 * Holds two small models. Range describes a byte-range request as an ordered list of inclusive
 * start-end items and renders it in the HTTP Range header form. ErrorMessage carries an error text
 * with an optional server URI and an alert flag, both set only at construction, plus a public
 * Showed flag that callers can change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Items keep the order in which they were added; nothing here sorts or merges them.
    /// </summary>
    public class Range
    {
        List<RangeItem> rangeItems = new List<RangeItem>();
        /// <summary>
        /// Taken from the first item, so it is the overall start only when the items are ascending;
        /// 0 when the range is empty.
        /// </summary>
        public long StartIndex
        {
            get
            {
                if (rangeItems.Count > 0)
                {
                    return rangeItems[0].startIndex;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Taken from the last item, under the same ordering assumption; 0 when the range is empty.
        /// </summary>
        public long EndIndex
        {
            get
            {
                if (rangeItems.Count > 0)
                {
                    return rangeItems[rangeItems.Count - 1].endIndex;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Bounds are inclusive, hence the +1: items 0-99 and 200-299 give 100 + 100 = 200 bytes.
        /// Overlapping items are counted twice.
        /// </summary>
        public long CountOfBytes
        {
            get
            {
                long result = 0;
                foreach(RangeItem item in rangeItems)
                {
                    result += item.endIndex - item.startIndex + 1;
                }
                return result;
            }
        }

        public Range(long startIndex, long endIndex)
        {
            rangeItems.Add(new RangeItem(startIndex, endIndex));
        }

        public Range(List<RangeItem> ranges)
        {
            rangeItems.AddRange(ranges);
        }

        /// <summary>
        /// Example: items 0-99 and 200-299 render as "bytes=0-99,200-299"; an empty range renders
        /// as just "bytes=".
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder("bytes=");
            for (int i = 0; i < rangeItems.Count; i++)
            {
                RangeItem item = rangeItems[i];
                if (i != 0)
                {
                    result.Append(",");
                }
                result.Append(item.ToString());
            }

            return result.ToString();
        }


    }

    public class RangeItem
    {
        public RangeItem(long startIndex, long endIndex)
        {
            this.startIndex = startIndex;
            this.endIndex = endIndex;
        }

        public override string ToString()
        {
            return String.Format("{0}-{1}", startIndex, endIndex);
        }

        public long startIndex { get; set; }
        public long endIndex { get; set; }
    }

    /// <summary>
    /// When only a message is given, the URI stays an empty string and the alert flag stays false.
    /// </summary>
    public class ErrorMessage
    {
        string _message = String.Empty; // сообщение об ошибке
        string _uri = String.Empty; // строка обращения к серверу
        bool _needToShowAlert; // показывать всплывающее сообщение
        public bool Showed;

        public bool NeedToShowAlert
        {
            get
            {
                return this._needToShowAlert;
            }
        }

        public String Message
        {
            get
            {
                return this._message;
            }
        }

        public String URI
        {
            get
            {
                return this._uri;
            }
        }


        public ErrorMessage(string message)
        {
            this._message = message;
        }

        public ErrorMessage(string message, bool needToShowAlert, string uri = "")
        {
            this._message = message;
            this._needToShowAlert = needToShowAlert;
            this._uri = uri;
        }
    }
}
