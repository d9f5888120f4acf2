/*
 * Lists installed printers and prints a page of JSON-described text and barcode rows to a named
 * printer. Print checks the name against PrintersOfThisWP, reads optional offsets, then builds a
 * PrintDocument whose PrintPage handler draws the rows top to bottom. Both public methods lock
 * padLock, so prints on one instance run one at a time. Print calls PrintersOfThisWP while holding
 * the lock, which works because Monitor locks are reentrant. Results come back as strings, either
 * "success" or an error message.
 */
namespace Plugin.DeviceService.DevicesImpl
{
    using Json;
    using Lib;
    using Plugin.DeviceService.Properties;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Drawing.Text;
    using System.IO;
    using System.Threading;

    public class SilentPrintImpl
    {
        private object padLock = new object();

        /// <summary>
        /// Maps "far" and "center" to those alignments. Any other value, including null, empty or
        /// "Center" with a capital letter, gives Near.
        /// </summary>
        private static StringAlignment alignment(string a)
        {
            string str;
            if ((str = a) != null)
            {
                if (str == "far")
                {
                    return StringAlignment.Far;
                }
                if (str == "center")
                {
                    return StringAlignment.Center;
                }
            }
            return StringAlignment.Near;
        }

        public string[] PrintersOfThisWP()
        {
            lock (this.padLock)
            {
                try
                {
                    PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;
                    string[] array = new string[installedPrinters.Count];
                    // Mono 6.8's PrinterSettings.StringCollection.CopyTo(string[], int) throws NotImplementedException;
                    // its ICollection.CopyTo copies the same names.
                    ((System.Collections.ICollection)installedPrinters).CopyTo(array, 0);
                    return array;
                }
                catch (Exception exception)
                {
                    // On any failure it logs and returns an empty array, which Print then reports
                    // as no printers installed.
                    Log.WriteError("Error while get all printers on this computer in thread " + Thread.CurrentThread.ManagedThreadId + ": " + exception.Message);
                    return new string[0];
                }
            }
        }

        public string Print(JsonObject Settings, JsonObject ToPrint)
        {
            lock (this.padLock)
            {
                // This cast runs outside the try below, so a value that is not a JsonString leaves
                // Print as an exception, not a returned message.
                string printerName = ((JsonString)Settings["printer_name"]).Value;
                string[] installedPrinters = this.PrintersOfThisWP();
                if (installedPrinters.Length <= 0)
                {
                    return "Нет принтеров на этом компьютере";
                }
                // Exact, case-sensitive match against the installed names. The returned message
                // names the printer that was not found.
                if (!((IList<string>)installedPrinters).Contains(printerName))
                {
                    return ("Принтер \"" + printerName + "\" не установлен на этом компьютере");
                }
                try
                {
                    float leftOffset;
                    float rightOffset;
                    JsonNumber number;
                    try
                    {
                        // Offsets are optional: a missing or non-number value makes the cast or
                        // read fail and sets the offset to 0. A value is scaled by 3.9370077, so
                        // 10 becomes 39.37 drawing units.
                        number = (JsonNumber)Settings["left_offset"];
                        leftOffset = (float)number.Value;
                        leftOffset *= 3.9370077f;
                    }
                    catch (Exception)
                    {
                        leftOffset = 0f;
                    }
                    try
                    {
                        number = (JsonNumber)Settings["right_offset"];
                        rightOffset = (float)number.Value;
                        rightOffset *= 3.9370077f;
                    }
                    catch (Exception)
                    {
                        rightOffset = 0f;
                    }
                    PrintDocument pd = new PrintDocument();
                    Log.WriteInfo(string.Concat(new object[] { "Changing printer at thread ", Thread.CurrentThread.ManagedThreadId, " to printer ", printerName, ". DEVICE_SERVICE" }));
                    pd.PrinterSettings.PrinterName = printerName;
                    Log.WriteInfo("Printer at thread " + Thread.CurrentThread.ManagedThreadId + " changed. DEVICE_SERVICE");
                    // Rows are deserialized before printing starts, so malformed rows fail here
                    // and come back as the exception message.
                    JsonObject[] rows = Json.JsonConvert.Deserialize<JsonObject[]>(ToPrint["rows"]);
                    // The handler never sets HasMorePages, so the job is one page.
                    pd.PrintPage += delegate (object sender, PrintPageEventArgs e) {
                        float fontSize;
                        Log.WriteInfo("Start printing at thread " + Thread.CurrentThread.ManagedThreadId + ". DEVICE_SERVICE");
                        // The layout box starts leftOffset in and is rightOffset narrower than the
                        // printable area. With width 300 and offsets 39.37 and 19.69 it spans x
                        // 39.37 to 319.68, and its top moves down as rows are drawn.
                        RectangleF layoutRectangle = new RectangleF(leftOffset, 0f, pd.DefaultPageSettings.PrintableArea.Width - rightOffset, pd.DefaultPageSettings.PrintableArea.Height);
                        using (StringFormat format = new StringFormat())
                        {
                            using (SolidBrush brush = new SolidBrush(Color.Black))
                            {
                                foreach (JsonObject row in rows)
                                {
                                    string align;
                                    if (row.ContainsKey("align"))
                                    {
                                        align = row["align"].ToString();
                                    }
                                    else
                                    {
                                        align = string.Empty;
                                    }
                                    format.Alignment = alignment(align);
                                    string text = row["text"].ToString();
                                    // fontSize is optional; a missing or non-number value gives
                                    // 10.
                                    try
                                    {
                                        number = (JsonNumber)row["fontSize"];
                                        fontSize = (float)number.Value;
                                    }
                                    catch (Exception)
                                    {
                                        fontSize = 10f;
                                    }
                                    using (Font font = new Font("Arial", fontSize))
                                    {
                                        SizeF textSize;
                                        if (row.ContainsKey("type") && (((JsonString)row["type"]).Value == "barcode"))
                                        {
                                            // AddFontFile takes a path, so the embedded font bytes
                                            // are written to a temp file. The finally block
                                            // deletes it after the row is drawn and ignores an
                                            // IOException on delete.
                                            string path = Path.GetTempFileName();
                                            try
                                            {
                                            byte[] buffer = Resources.IDAutomationHC39M_Free_Version;
                                            File.WriteAllBytes(path, buffer);
                                            using (PrivateFontCollection fonts = new PrivateFontCollection())
                                            {
                                                fonts.AddFontFile(path);
                                                // Barcode rows default to 12 only when fontSize is
                                                // absent; a present but non-numeric value keeps the
                                                // 10 set above.
                                                if (!row.ContainsKey("fontSize"))
                                                {
                                                    fontSize = 12f;
                                                }
                                                using (Font barcodeFont = new Font(fonts.Families[0], fontSize))
                                                {
                                                    // The text is wrapped in asterisks, so 123 is drawn
                                                    // as *123*.
                                                    text = string.Format("*{0}*", text);
                                                    textSize = e.Graphics.MeasureString(text, barcodeFont, layoutRectangle.Size);
                                                    e.Graphics.DrawString(text, barcodeFont, brush, layoutRectangle, format);
                                                    // Unless keepLine parses as true, the next row
                                                    // starts lower by the measured height. With
                                                    // keepLine, a near-aligned row and a far-aligned row
                                                    // can share one line.
                                                    if (!row.ContainsKey("keepLine") || !bool.Parse(row["keepLine"].ToString()))
                                                    {
                                                        PointF location = layoutRectangle.Location;
                                                        layoutRectangle.Location = new PointF(location.X, layoutRectangle.Location.Y + textSize.Height);
                                                    }
                                                }
                                                // continue skips the plain-text drawing below, and
                                                // the finally block still runs and deletes the temp
                                                // file.
                                                continue;
                                            }
                                            }
                                            finally
                                            {
                                                try
                                                {
                                                    File.Delete(path);
                                                }
                                                catch (IOException)
                                                {
                                                }
                                            }
                                        }
                                        textSize = e.Graphics.MeasureString(text, font, layoutRectangle.Size);
                                        e.Graphics.DrawString(text, font, brush, layoutRectangle, format);
                                        if (!row.ContainsKey("keepLine") || !bool.Parse(row["keepLine"].ToString()))
                                        {
                                            PointF location = layoutRectangle.Location;
                                            layoutRectangle.Location = new PointF(location.X, layoutRectangle.Location.Y + textSize.Height);
                                        }
                                    }
                                }
                            }
                        }
                        Log.WriteInfo(string.Concat(new object[] { "Printing at thread ", Thread.CurrentThread.ManagedThreadId, " finished. DEVICE_SERVICE" }));
                    };
                    // Print raises PrintPage synchronously, so all rows are drawn before this
                    // method returns "success".
                    pd.Print();
                }
                catch (Exception exception)
                {
                    // Any exception inside the try, from deserializing or printing, is logged and
                    // its message returned instead of thrown.
                    Log.WriteError("Error at printing in thread " + Thread.CurrentThread.ManagedThreadId + ": " + exception.Message);
                    return exception.Message;
                }
                return "success";
            }
        }
    }
}
