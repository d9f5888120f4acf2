/*
 * Converts a four-part document id (type, company, year, number) to a colon-separated string and
 * back.
 */
using System;

namespace Plugin
{
    public struct Uid
    {
        public string type { get; set; } // один из документов: Отчет. Внешний документ
        public string bukrs { get; set; } // код компании
        public string gjahr { get; set; } // календарный год документа
        public string belnr { get; set; } // номер документа

        static public implicit operator Uid(string id)
        {
            // "T:C:Y:N" gives type T, bukrs C, gjahr Y, belnr N; fewer than four parts throw
            // IndexOutOfRangeException, and extra parts are dropped.
            string[] str_id = id.Split(new string[] { ":" }, System.StringSplitOptions.None);
            return new Uid() { type = str_id[0], bukrs = str_id[1], gjahr = str_id[2], belnr = str_id[3] };
        }

        static public Uid uid(string tabname, string bukrs, string year, string belnr)
        {
            return new Uid()
            {
                type = tabname,
                bukrs = bukrs,
                gjahr = year,
                belnr = belnr
            };
        }
        public static string get(string idType, string idDoc)
        {
            // Builds only "type:doc", which parses into a Uid only if idDoc holds three
            // colon-separated parts.
            return string.Format("{0}:{1}", idType, idDoc);
        }
        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}:{3}",type,bukrs,gjahr,belnr);
        }
    }
}
