/*
 * Extracts the barcode text from a raw scanner report. The fixed framing bytes are cut off the
 * report, the rest is read as ASCII, a leading type code that starts with ']' is skipped, and the
 * text is cut at the first NUL character. The report is kept in a field set by the constructor or
 * by SetReport, so SetReport must come before GetCode when the parameterless constructor is used.
 * TestBarcodeParser reuses one parser for several sample reports and prints each result.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    //Класс, парсер данных из репорта сканера
    internal class BarcodeReportParser
    {
        //Количество ignore-байт в начале и конце репорта
        const int IgnoreReportBeginBytesLength = 2; 
        const int IgnoreReportEndBytesLength = 3; 

        //Длина Type-Code, находящегося в начале штрихкода
        const int TypeCodeLenght = 3;
            
        /// <summary>
        /// Raw report bytes; null until set, in which case GetCode fails inside CropIgnoreBytes.
        /// </summary>
        private Byte[] BarcodeReport;

       
        public BarcodeReportParser()
        {
        }
        
        public BarcodeReportParser(Byte[] report)
        {
            BarcodeReport = report;
        }

        //Установка репорта
        public void SetReport(Byte[] report)
        {
            BarcodeReport = report;
        }
        
        //Получение кода штрихкода
        public String GetCode()
        {
            // Удаление лишних байт
            Byte[] buf = CropIgnoreBytes(BarcodeReport);

            // Конвертация в ASCII стринг
            String full_barcode_str = Encoding.ASCII.GetString(buf);
            Int32 full_barcode_lenght = buf.Length;

            // Нахождение разделителя в начале штрихкода
            Int32 index = full_barcode_str.IndexOf(']');
            // The type code is three characters counting ']' itself: in "dfdfff]A1123" ']' is at 6
            // and the code starts at 9. Without ']' the text is kept from position 0.
            if (index >= 0)
            {
                index = index + TypeCodeLenght;
            }
            else
            {
                index = 0;
            }

            // Нахождение финальных \0 конца строки
            Int32 final_zeros_index = (Int32)(full_barcode_str.IndexOf((Char)0));
            if (final_zeros_index >= 0)
            {
                final_zeros_index = (Int32)(final_zeros_index);
            }
            else
            {
                final_zeros_index = full_barcode_lenght;
            }

            // Отрезание TypeCode и разделителя и финальных нулей
            Int32 count = final_zeros_index;

            String barcode_str = "";

            // When nothing is left after the type code, the empty string is returned instead of
            // calling Substring.
            if (index < count)
            {
                barcode_str = full_barcode_str.Substring(index, count - index);
            }

            return barcode_str;
        }

        //Удаление ненужных байт из начала и конца репорта
        static private Byte[] CropIgnoreBytes(Byte[] buf)
        {
            // A 17-byte report yields 12 bytes copied from offset 2. A report shorter than five
            // bytes gives a negative length, and the allocation throws.
            Int32 len = buf.Length - IgnoreReportBeginBytesLength - IgnoreReportEndBytesLength;
            Byte[] barcode = new Byte[len];

            Array.Copy(buf, IgnoreReportBeginBytesLength, barcode, 0, len);
            return barcode;
        }

        //Тестирование парсера
        internal static void TestBarcodeParser()
        {
            BarcodeReportParser parser = new BarcodeReportParser();

            List<String> tests = new List<String>
            {
                "\0\f01234567890",
                "xxdfdfff]A112345\n",
                "  dfdfff]E312345\njikhf\r",
                "df\0dfff]B1212345\njikhf\r",
                "dfdfff]!!12345\r\n789",
                "dfdfff]Q012345\n\r789"
            };

            foreach (String s in tests)
            {  
                parser.SetReport(Encoding.ASCII.GetBytes(s));
                String barcode = parser.GetCode();
                Console.WriteLine("Code = {0}", barcode);
            }
        }
    }
}
