/*
 * Holds one price bar (a date, open/high/low/close prices and a volume) along with position and
 * quote figures. The four prices live in the shared Values array, and the High, Low, Close and
 * Open properties each read and write a fixed slot of it. The Date and DateTimeFormat setters keep
 * DisplayDate formatted. Color picks an up, down or flat color by comparing Close with Open.
 * Restore and Save move the date and four prices to and from XML attributes through the XmlHelper
 * extensions.
 */
using System;
using System.Drawing;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.MiscSupport
{
    public class Bar
    {
        /// <summary>
        /// Written only through the Date setter, so DisplayDate is refreshed whenever it changes.
        /// </summary>
        private DateTime _date;

        private string _dateTimeFormat = "MMM d, yyyy";

        public Bar(DateTime date, double high, double low, double open, double close, int volume = 0)
        {
            Date = date;
            // The slots are high, low, close, open (indices 0 to 3), which is not the parameter
            // order.
            Values = new double[] { high, low, close, open };
            Volume = volume;
        }

        public Bar(XmlNode definition)
        {
            // The array must exist before Restore runs, because the price setters write into it.
            Values = new double[4];
            Restore(definition);
        }

        public decimal Shares { get; set;}

        public decimal AverageCost { get; set; }

        public decimal TodayRealizedPnL { get; set; }

        public decimal PreviousDayUnrealizedPnL { get; set; }

        public decimal? UnrealizedPnL { get; set; }

        public decimal Last { get; set; }

        public decimal Bid { get; set; }

        public decimal Ask { get; set; }

        public double[] Values;

        public double High
        {
            get { return Values[0]; }
            set { Values[0] = value; }
        }

        public double Low
        {
            get { return Values[1]; }
            set { Values[1] = value; }
        }

        public double Close
        {
            get { return Values[2]; }
            set { Values[2] = value; }
        }

        public double Open
        {
            get { return Values[3]; }
            set { Values[3] = value; }
        }

        public int Volume;

        public DateTime Date
        {
            get {
                return _date;
            }set {
                _date = value;
                // Recomputed on every set, so DisplayDate always matches the current date and
                // format.
                DisplayDate = _date.ToString(_dateTimeFormat);
            }
        }

        public string DateTimeFormat {
            get {
                return _dateTimeFormat;
            }
            set {
                _dateTimeFormat = value;
                DisplayDate = Date.ToString(_dateTimeFormat);
            }
        }
        public string DisplayDate { get; set; }

        /// <summary>Return the color of this bar.</summary>
        ///
        /// <returns>The bar color.</returns>
        public Color Color()
        {
            return Color(System.Drawing.Color.Green, System.Drawing.Color.Red, System.Drawing.Color.Black);
        }

        /// <summary>Return the selected color of this bar.</summary>
        ///
        /// <param name="up">The color if it's an up bar.</param>
        /// <param name="down">The color if it's a down bar.</param>
        /// <param name="flat">The color if it didn't change.</param>
        ///
        /// <returns>The selected color.</returns>
        public Color Color(Color up, Color down, Color flat)
        {
            // Only open and close matter here. Open 10 and Close 12 returns up, Close 8 returns
            // down, and Close 10 returns flat.
            double start = Open;
            double end = Close;
            if (end > start)
            {
                return up;
            }
            else
            {
                if (end < start)
                {
                    return down;
                }
                else
                {
                    return flat;
                }
            }
        }

        public void Restore(XmlNode definition)
        {
            string dateText = definition.Property("DATETIME", "");
            // A missing or unparseable attribute leaves Date untouched. From the XML constructor
            // that means a default DateTime and a null DisplayDate.
            if ((dateText != "") && DateTime.TryParse(dateText, out DateTime d))
            {
                Date = d;
            }
            // Missing or non-numeric price attributes fall back to 0.0.
            Open = definition.Property("OPEN", 0.0);
            High = definition.Property("HIGH", 0.0);
            Low = definition.Property("LOW", 0.0);
            Close = definition.Property("CLOSE", 0.0);
        }

        public void Save(XmlNode parent)
        {
            // The date is written through the object overload using the current culture, which
            // matches the current-culture DateTime.TryParse in Restore. The prices are written in
            // invariant culture.
            parent.SetProperty("DATETIME", Date);
            parent.SetProperty("OPEN", Open);
            parent.SetProperty("HIGH", High);
            parent.SetProperty("LOW", Low);
            parent.SetProperty("CLOSE", Close);
        }
    }
}
