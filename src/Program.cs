/*
 * Runs a WPF window that reads samples in the range 0..255 from a parallel-port data register on a
 * worker thread. From them it finds pulse peaks, builds a 256-channel pulse-height spectrum and a
 * count-rate time course, and derives raw random bits from the gaps between peaks. Main loads
 * stored spectra as references, builds every control in code, finds the port through WMI and
 * starts the dispatcher loop. messung_beginnen checks the input fields and starts messung on a
 * pool thread, which shares static arrays and counters with the UI, queues redraws of
 * messwerte_darstellen through the window dispatcher, writes a .txt and a .csv result file, then
 * queues messung_beendet. The .txt layout written there is parsed back by the reference loader and
 * by the load, subtract and overlay handlers, so these must change together, and the static flag
 * fortsetzen both stops the loop and keeps the file handlers from replacing data during a run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;


namespace VKA
{
    /// <summary>
    /// Holds the whole program as static members: one window, one measurement at a time, and the
    /// arrays and counters that the UI thread and the measurement thread both read and write.
    /// </summary>
    class Program
    { 
        /// <summary>
        /// Programm-Entryport
        /// </summary>
        /// <param name="args">message  durationSec</param>        
        /// <returns>none</returns>       
        [STAThread]
        static void Main(String[] args)
        {
            // Prefix searched for in device captions during port discovery; the port name inside
            // the caption's parentheses must start with it.
            const String parallele_schnittstelle = "LPT";
            // Default object name when no first argument is given; the object name becomes part of
            // both result file names.
            messobjekt = "Leerlauf";

            // Beim Start übergeben wir folgende Parameter:
            // args[0] --> Message/Konfigurierung der Messung
            // args[1] --> Messdauer in Sekunden
            // args[2] --> Ausführungsmodus, ("Auto", "Wiederholen", "Interaktiv")
            if (args.Length > 0) messobjekt = args[0];
            // Default duration of 120 s. The second argument is parsed with the current culture,
            // and text that does not parse throws here, before any window exists.
            messdauer_in_sekunden = 120;
            if (args.Length > 1) 
            {
                messdauer_in_sekunden = Convert.ToDouble(args[1]);
                // Runs longer than 50 minutes get one time-course slice per 30 s instead of the
                // field default of 50 slices: 3600 s is 60 minutes, so the chart gets 3600 / 30 =
                // 120 slices. Shorter runs keep the default.
                if ((messdauer_in_sekunden / 60) > 50) zeitverlauf_aufloesung = Convert.ToInt32(messdauer_in_sekunden / 30);
            }
            // The mode string is later tested only by its prefixes "Auto" and "Konsekutiv"; the
            // full text is shown in the window title.
            ausfuehrungsmodus = "Interaktiv";
            if (args.Length > 2)
            {
                try
                {
                    // Case-insensitive prefix match on the third argument: "auto…" selects a
                    // single run that closes the window when done, "w…" selects repeated runs, and
                    // anything else stays interactive.
                    if (args[2].ToLower().StartsWith("auto")) { ausfuehrungsmodus = "Autonome Messung"; }
                    else if (args[2].ToLower().StartsWith("w")) { ausfuehrungsmodus = "Konsekutive Messungen"; }
                }
                catch { }
            }

            // Referenzspektren einlesen (wenn welche vorhanden sind)
            try
            {
                // Relative path, so the folder is looked up under the working directory. If it is
                // missing, the outer catch leaves the reference table empty, and the identify
                // control built later is then not created.
                String[] ordnerinhalt = Directory.GetFiles(@".\Referenzspektren");

                foreach (String datei in ordnerinhalt)
                {
                    try
                    {
                        // Only names containing the measurement prefix are read; other files in
                        // the folder are skipped.
                        if (datei.Contains("VKA-Messung"))
                        {
                            // Reference file names follow the measurement pattern; the object
                            // name from the file name becomes the reference key.
                            String referenzobjekt;
                            // The name is parsed before the file is opened, so a file whose name
                            // does not fit the measurement pattern throws here and is skipped by
                            // the catch below.
                            DateTime referenzende = messdateiname_zerlegen(datei, out referenzobjekt);

                            StreamReader inhalt = new StreamReader(datei);
                            try
                            {
                                String zeile = inhalt.ReadLine();
                                // Splits on each of the characters ' ', '-' and '>', not on the
                                // whole arrow. A first line "<duration> --> 1200000 gelesen"
                                // yields the duration at index 0, four empty strings from the
                                // arrow and its spaces, and the read count at index 5.
                                String[] laufzahl = zeile.Split(" --> ".ToCharArray());
                                TimeSpan messzeitspanne = new System.TimeSpan();
                                // TryParse leaves a zero span when the text before the arrow does
                                // not parse as a TimeSpan.
                                TimeSpan.TryParse(laufzahl[0], out messzeitspanne);
                                int messdauer = Convert.ToInt32(messzeitspanne.TotalSeconds);
                                long summe_messungen = Convert.ToInt64(laufzahl[5]);

                                DateTime referenzstart = referenzende - messzeitspanne;

                                long[] referenz_kanalmessungen = new long[anzahl_kanaele];
                                int[] referenz_kanalpeaks = new int[anzahl_kanaele];
                                int referenz_peakenergie = 0, referenz_summe_peak_ereignisse = 0;

                                // Reads on from the second line to the end of the file; only lines
                                // starting with "Kanal " contribute, and the summary lines are
                                // passed over.
                                while (zeile != null)
                                {
                                    zeile = inhalt.ReadLine();
                                    if (zeile != null && zeile.StartsWith("Kanal "))
                                    {
                                        // A channel line "Kanal 12: 345 Messungen --> 6
                                        // Ereignisse, …" split on spaces gives "12:" at index 1,
                                        // the sample count 345 at index 2 and the peak count 6 at
                                        // index 5. The channel number is the array index, so a
                                        // number of 256 or more throws and the whole file is
                                        // dropped.
                                        String[] kanalmessung = zeile.Split(" ".ToCharArray());
                                        int energie = Convert.ToInt32(kanalmessung[1].Replace(":", ""));
                                        long messungen = Convert.ToInt64(kanalmessung[2]);
                                        int peaks = Convert.ToInt32(kanalmessung[5]);
                                        referenz_kanalmessungen[energie] = messungen;
                                        referenz_kanalpeaks[energie] = peaks;
                                        // Energy-weighted peak sum; divided by the peak total
                                        // below, it gives the mean peak channel of the reference.
                                        referenz_peakenergie += energie * peaks;
                                        referenz_summe_peak_ereignisse += peaks;
                                    }
                                }

                                // Referenzspektrum hinzufügen
                                List<double> spektrum = new List<double>(258);
                                // Builds the same 258-entry layout as radiometrischer_vektor: 256
                                // peak fractions that sum to 1, then peaks per second, then mean
                                // peak channel. Cosine similarity then compares the entries one by
                                // one.
                                for (int energie = 0; energie < anzahl_kanaele; energie++)
                                {
                                    // Fraction of all peaks in this channel: 30 peaks out of 600
                                    // gives 0.05.
                                    double element = (double)referenz_kanalpeaks[energie] / referenz_summe_peak_ereignisse;
                                    spektrum.Add(element);
                                }
                                // Peaks per second over the file's duration: 600 peaks in 120 s
                                // gives 5.
                                spektrum.Add((double)referenz_summe_peak_ereignisse / messdauer);
                                spektrum.Add((double)referenz_peakenergie / referenz_summe_peak_ereignisse);
                                // Hashtable.Add throws on a duplicate key. Of two reference files for
                                // the same object only the first is kept; the catch below skips the
                                // other, as it does a malformed file, and the scan goes on.
                                referenzspektrum.Add(referenzobjekt, spektrum);
                            }
                            finally { if (inhalt != null) inhalt.Dispose(); }
                        }
                    }
                    catch { }
                }
            }
            catch { }


            // Statische Variablen zuweisen
            gelesen = 0;
            // Starting values, so the first redraw before any run has a start time and zero
            // counts.
            startzeit = System.DateTime.Now;
            fortsetzen = false;
            letzter_wert = 0;
            aufsteigende_flanke = false;
            absteigende_flanke = false;
            anzahl_peaks = 0;
            summe_peak_energie = 0;

            // Farben und Farbverläufe der Oberfläche
            Color fenster_hintergrund_farbe = (Color)ColorConverter.ConvertFromString("#1e1e1e");
            Color eingabefeld_hintergrund_farbe = (Color)ColorConverter.ConvertFromString("#262626");
            Color trenngradientfarbe1 = (Color)ColorConverter.ConvertFromString("#4f4f4f");
            Color akzentgruen = (Color)ColorConverter.ConvertFromString("#99d03f");
            // lgb1 runs from top to bottom: dark, a lighter grey in the middle, then dark again.
            // It backs the horizontal bars. lgb2 is the same run from left to right and backs the
            // side panels.
            lgb1.StartPoint = new Point(0.5, 0);
            lgb1.EndPoint = new Point(0.5, 1);
            lgb1.GradientStops.Add(new GradientStop(fenster_hintergrund_farbe, 0));
            lgb1.GradientStops.Add(new GradientStop(trenngradientfarbe1, 0.5));
            lgb1.GradientStops.Add(new GradientStop(fenster_hintergrund_farbe, 1));
            lgb2.StartPoint = new Point(0, 0.5);
            lgb2.EndPoint = new Point(1, 0.5);
            lgb2.GradientStops.Add(new GradientStop(fenster_hintergrund_farbe, 0));
            lgb2.GradientStops.Add(new GradientStop(trenngradientfarbe1, 0.5));
            lgb2.GradientStops.Add(new GradientStop(fenster_hintergrund_farbe, 1));
            // lgb3 goes from red at the top through orange to green at the bottom. The side scales
            // show it below their value marker, so higher values reveal more of the red end.
            lgb3.StartPoint = new Point(0.5, 0);
            lgb3.EndPoint = new Point(0.5, 1);
            lgb3.GradientStops.Add(new GradientStop(Colors.Red, 0));
            lgb3.GradientStops.Add(new GradientStop(Colors.Orange, 0.4));
            lgb3.GradientStops.Add(new GradientStop(akzentgruen, 1));
            // tda3 starts slowly and speeds up. HoldEnd keeps the slid-away margin after it
            // finishes, until the identify handler removes the animation.
            tda3.AccelerationRatio = 0.4;
            tda3.FillBehavior = FillBehavior.HoldEnd;

            // Oberflächen definieren
            Fenster = new Window();
            // The title shows program name, version and mode. messung_abbrechen and
            // messung_beendet rebuild the same string when the mode falls back to interactive.
            Fenster.Title = programm + " - Version " + programmversion + " - " + ausfuehrungsmodus;
            Fenster.Background = new SolidColorBrush(fenster_hintergrund_farbe);
            Fenster.Height = 600;
            Fenster.Width = 800;
            Fenster.MinWidth = 760;
            Fenster.MinHeight = 500;
            // Centres the 800 x 600 window on the primary screen.
            Fenster.Left = (SystemParameters.PrimaryScreenWidth - Fenster.Width) / 2;
            Fenster.Top = (SystemParameters.PrimaryScreenHeight - Fenster.Height) / 2;
            Fenster.ResizeMode = ResizeMode.CanResizeWithGrip;
            try
            {
                // Resources are looked up by name in the executing assembly. An exception while
                // doing so is printed and ends Main before the window is shown.
                _assembly = Assembly.GetExecutingAssembly();
                _iconStream_sincrdstool = _assembly.GetManifestResourceStream("VKA_GUI.sincrdstool.ico");
                _imageStream_btn_back1 = _assembly.GetManifestResourceStream("btn_back1.png");
                _imageStream_vkalogo = _assembly.GetManifestResourceStream("vkalogo.png");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return;
            }



            // Styling der Buttons
            Style buttonstyle = new Style(typeof(Button));
            buttonstyle.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.Silver));
            buttonstyle.Setters.Add(new Setter(Button.SnapsToDevicePixelsProperty, true));
            // With the default style overridden, the theme chrome is dropped, so only the template
            // below draws the button, and the keyboard focus rectangle is turned off in favour of
            // the border trigger.
            buttonstyle.Setters.Add(new Setter(Button.OverridesDefaultStyleProperty, true));
            buttonstyle.Setters.Add(new Setter(Button.FocusVisualStyleProperty, null));
            FrameworkElementFactory bborderfef = new FrameworkElementFactory(typeof(Border), "bBorder");
            FrameworkElementFactory contentpresenterfef = new FrameworkElementFactory(typeof(ContentPresenter));
            bborderfef.SetValue(Button.SnapsToDevicePixelsProperty, true);
            bborderfef.SetValue(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            bborderfef.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            bborderfef.SetValue(Border.MarginProperty, new Thickness(0, 0, 5, 0));
            bborderfef.AppendChild(contentpresenterfef);
            contentpresenterfef.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            contentpresenterfef.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentpresenterfef.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            contentpresenterfef.SetValue(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
            ControlTemplate ctb = new ControlTemplate();
            ctb.VisualTree = bborderfef;
            buttonstyle.Setters.Add(new Setter(Button.TemplateProperty, ctb));
            // Hervorhebung des Eingabebutton bei Tabulator-Navigation
            Trigger buttontriggers1 = new Trigger();
            buttontriggers1.Property = Button.IsKeyboardFocusedProperty;
            buttontriggers1.Value = true;
            buttontriggers1.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.LightSkyBlue, "bBorder"));
            // Beim Überfliegen mit der Maus --> Schaltfläche hervorheben
            Trigger buttontriggers2 = new Trigger();
            buttontriggers2.Property = Button.IsMouseOverProperty;
            buttontriggers2.Value = true;
            buttontriggers2.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.WhiteSmoke));            
            // Klick bestätigen
            Trigger buttontriggers3 = new Trigger();
            buttontriggers3.Property = Button.IsPressedProperty;
            buttontriggers3.Value = true;
            // Pressed state puts an outer glow on bBorder and turns the text light blue. It comes
            // after the hover trigger in the collection, so while the button is pressed its
            // foreground wins over the hover one.
            buttontriggers3.Setters.Add(new Setter(Button.BitmapEffectProperty, new OuterGlowBitmapEffect() { GlowColor = Colors.Silver, GlowSize = 5 }, "bBorder"));
            buttontriggers3.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.LightSkyBlue));            
            // Deaktivierung eines Buttons
            Trigger buttontriggers4 = new Trigger();
            buttontriggers4.Property = Button.IsEnabledProperty;
            buttontriggers4.Value = false;
            buttontriggers4.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.Black));
            ctb.Triggers.Add(buttontriggers1);
            ctb.Triggers.Add(buttontriggers2);
            ctb.Triggers.Add(buttontriggers3);
            ctb.Triggers.Add(buttontriggers4);
            
            // Grundlayout-Definition   
            Grid grundlayout = new Grid();
            // Seven rows: header, histogram toolbar (25 px), histogram, time-course toolbar (25
            // px), time course, result bar (25 px) and controls. The star weights split the
            // remaining height 1 : 4 : 2 : 1.5 among the other four.
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(25, GridUnitType.Pixel) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4, GridUnitType.Star) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(25, GridUnitType.Pixel) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(2, GridUnitType.Star) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(25, GridUnitType.Pixel) });
            grundlayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            // Five columns: a narrow activity scale, three equal centre columns that the charts
            // and toolbars span together, and a narrow energy scale.
            grundlayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grundlayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
            grundlayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
            grundlayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
            grundlayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            // Grundlayout 
            DockPanel kopfstreifen = new DockPanel();
            kopfstreifen.LastChildFill = false;
            grundlayout.Children.Add(kopfstreifen);
            Grid.SetRow(kopfstreifen, 0);
            Grid.SetColumn(kopfstreifen, 0);
            Grid.SetColumnSpan(kopfstreifen, 5);
            kopfstreifen.Background = lgb1;

            // Logo
            Border logoborder = new Border();
            logoborder.Width = 240;
            logoborder.Height = 80;
            kopfstreifen.Children.Add(logoborder);
            DockPanel.SetDock(logoborder, Dock.Left);
            Image logo = new Image();
            logo.Margin = new Thickness(2, 2, 2, 25);
            logo.Source = BitmapFrame.Create(_imageStream_vkalogo);
            logoborder.Child = logo;
            // Right-clicking the logo saves a PNG of the whole window. Hovering blurs the logo as
            // feedback.
            logo.MouseRightButtonUp += new MouseButtonEventHandler(fenster_rendern);
            logo.MouseEnter += new MouseEventHandler(b_maus_drueber);
            logo.MouseLeave += new MouseEventHandler(b_maus_nicht_mehr_drueber);
            
            // zu messendes Objekt
            StackPanel spmessobjekt = new StackPanel();
            grundlayout.Children.Add(spmessobjekt);
            Grid.SetRow(spmessobjekt, 0);
            Grid.SetColumn(spmessobjekt, 2);
            lmessobjekt = new Label();
            // Shows the measurement variant, not the object name. Either mouse button cycles the
            // variant through messvariante_aendern, and hover recolours the label.
            lmessobjekt.Content = messvariante;            
            lmessobjekt.Foreground = Brushes.Silver;
            lmessobjekt.HorizontalAlignment = HorizontalAlignment.Center;            
            spmessobjekt.Children.Add(lmessobjekt);
            lmessobjekt.MouseLeftButtonUp += new MouseButtonEventHandler(messvariante_aendern);
            lmessobjekt.MouseRightButtonUp += new MouseButtonEventHandler(messvariante_aendern);
            lmessobjekt.MouseEnter += new MouseEventHandler(c_maus_drueber);
            lmessobjekt.MouseLeave += new MouseEventHandler(c_maus_nicht_mehr_drueber);
            lmessobjekt.ToolTip = "Messvariante umschalten\r\nmit Maustaste";
            // Object name entry. Its text goes into the result file names, and Enter in this box
            // also re-reads the channel range and redraws.
            tb_messobjekt = new TextBox();
            tb_messobjekt.Text = messobjekt;
            tb_messobjekt.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_messobjekt.Foreground = Brushes.WhiteSmoke;
            tb_messobjekt.BorderThickness = new Thickness(0.0);
            tb_messobjekt.Height = 22;
            tb_messobjekt.Width = 285;
            tb_messobjekt.MaxLines = 1;
            tb_messobjekt.MaxLength = 255;
            tb_messobjekt.HorizontalAlignment = HorizontalAlignment.Left;
            tb_messobjekt.IsReadOnly = false;
            tb_messobjekt.Margin = new Thickness(0, 0, 0, 10);
            spmessobjekt.Children.Add(tb_messobjekt);
            tb_messobjekt.PreviewKeyDown += new KeyEventHandler(tb_diagramm_tastendruck);

            // Distanz zu Messgerät
            StackPanel spsensordistanz = new StackPanel();
            grundlayout.Children.Add(spsensordistanz);
            Grid.SetRow(spsensordistanz, 0);
            Grid.SetColumn(spsensordistanz, 3);
            ldistanz = new Label();
            ldistanz.Content = "mm Distanz";
            ldistanz.Foreground = Brushes.Silver;
            ldistanz.HorizontalAlignment = HorizontalAlignment.Left;           
            spsensordistanz.Children.Add(ldistanz);
            tb_distanz = new TextBox();
            // Distance in mm from the detector to the object. It is read when a run starts and is
            // used only in the activity estimate for the object variant.
            tb_distanz.Text = sensordistanz.ToString();
            tb_distanz.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_distanz.Foreground = Brushes.WhiteSmoke;
            tb_distanz.BorderThickness = new Thickness(0.0);
            tb_distanz.Height = 22;
            tb_distanz.Width = 48;
            tb_distanz.MaxLines = 1;
            tb_distanz.MaxLength = 255;
            tb_distanz.HorizontalAlignment = HorizontalAlignment.Left;
            tb_distanz.IsReadOnly = false;
            tb_distanz.Margin = new Thickness(4, 0, 0, 10);
            spsensordistanz.Children.Add(tb_distanz);                      
            
            // Messdauer in Sekunden
            StackPanel spmessdauer = new StackPanel();
            grundlayout.Children.Add(spmessdauer);
            Grid.SetRow(spmessdauer, 0);
            Grid.SetColumn(spmessdauer, 3);
            Label lsekunden = new Label();
            lsekunden.Content = "Messdauer in Sekunden";
            lsekunden.Foreground = Brushes.Silver;
            lsekunden.HorizontalAlignment = HorizontalAlignment.Right;           
            spmessdauer.Children.Add(lsekunden);
            tb_messdauer = new TextBox();
            tb_messdauer.Text = messdauer_in_sekunden.ToString();
            tb_messdauer.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_messdauer.Foreground = Brushes.WhiteSmoke;
            tb_messdauer.BorderThickness = new Thickness(0.0);
            tb_messdauer.Height = 22;
            tb_messdauer.Width = 135;
            tb_messdauer.MaxLines = 1;
            tb_messdauer.MaxLength = 255;
            tb_messdauer.HorizontalAlignment = HorizontalAlignment.Right;
            tb_messdauer.IsReadOnly = false;
            tb_messdauer.Margin = new Thickness(0, 0, 0, 10);
            spmessdauer.Children.Add(tb_messdauer);

            // Symbolleiste
            StackPanel symbolleiste = new StackPanel();
            grundlayout.Children.Add(symbolleiste);
            Grid.SetRow(symbolleiste, 0);
            Grid.SetColumn(symbolleiste, 4);
            // Lader --> bereits vorhandene VKA-Messdatei laden und anzeigen
            ladesymbol = new Path();
            ladesymbol.HorizontalAlignment = HorizontalAlignment.Center;
            symbolleiste.Children.Add(ladesymbol);
            ladesymbol.Stroke = Brushes.Black;
            ladesymbol.StrokeThickness = 1;
            ladesymbol.Fill = Brushes.Silver;
            ladesymbol.Data = Geometry.Parse("M0 4 L14 4 L14 20 L0 20 Z M2 8 L12 8 M2 12 L12 12 M2 16 L12 16");            
            ladesymbol.MouseLeftButtonUp += new MouseButtonEventHandler(messung_aus_datei_einlesen);
            ladesymbol.ToolTip = "Vorhandene Messdatei\r\nladen und anzeigen";
            // Subtrahieren --> Anzeigte von gerade erfasster Messung die Subtraktion einer weiteren VKA-Messdatei
            subtrahiersymbol = new Path();
            subtrahiersymbol.HorizontalAlignment = HorizontalAlignment.Center;
            symbolleiste.Children.Add(subtrahiersymbol);
            subtrahiersymbol.Stroke = Brushes.Black;
            subtrahiersymbol.StrokeThickness = 1;
            subtrahiersymbol.Fill = Brushes.Gray;            
            subtrahiersymbol.Data = Geometry.Parse("M0 1 L14 1 L14 17 L0 17 Z M2 9 L12 9");
            subtrahiersymbol.MouseLeftButtonUp += new MouseButtonEventHandler(messung_aus_datei_subtrahieren);
            subtrahiersymbol.ToolTip = "Spektrum aus Messdatei\r\nvom gemessenen Spektrum\r\nsubtrahieren";
            subtrahiersymbol.IsEnabled = false;
            // Überlagern --> Anzeigte von gerade erfasster Messung die Überlagerung einer weiteren VKA-Messdatei
            ueberlagerungssymbol = new Path();
            ueberlagerungssymbol.HorizontalAlignment = HorizontalAlignment.Center;
            symbolleiste.Children.Add(ueberlagerungssymbol);
            ueberlagerungssymbol.Stroke = Brushes.Black;
            ueberlagerungssymbol.StrokeThickness = 1;
            ueberlagerungssymbol.Fill = Brushes.Gray;
            ueberlagerungssymbol.Data = Geometry.Parse("M0 1 L14 1 L14 17 L0 17 Z M4 3 L4 14 M10 3 L10 14");
            ueberlagerungssymbol.MouseLeftButtonUp += new MouseButtonEventHandler(messung_aus_datei_ueberlagern);
            ueberlagerungssymbol.ToolTip = "Spektrum aus Messdatei\r\ndem gemessenen Spektrum\r\nüberlagern";
            ueberlagerungssymbol.IsEnabled = false;


            // Y-Skalierung
            DockPanel panelyskalierung = new DockPanel();
            panelyskalierung.Background = lgb1;
            grundlayout.Children.Add(panelyskalierung);
            Grid.SetRow(panelyskalierung, 1);
            Grid.SetColumn(panelyskalierung, 1);
            Grid.SetColumnSpan(panelyskalierung, 3);
            Label txt2 = new Label();
            txt2.Content = "α-β-γ Spektrum";            
            txt2.Foreground = Brushes.White;
            txt2.FontSize = 9;
            panelyskalierung.Children.Add(txt2);

            // Bereichseinschänkung 
            Label trennung3 = new Label();
            trennung3.Content = " von Kanal ";            
            trennung3.Foreground = Brushes.Silver;
            trennung3.FontSize = 9;
            panelyskalierung.Children.Add(trennung3);
            // Inclusive first channel shown in the histogram. It is clamped to 0..255 when read on
            // Enter or at run start.
            tb_VonKanal = new TextBox();
            tb_VonKanal.Text = h_erster_kanal.ToString();
            tb_VonKanal.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_VonKanal.Foreground = Brushes.WhiteSmoke;
            tb_VonKanal.BorderThickness = new Thickness(0.0);
            tb_VonKanal.Height = 22;
            tb_VonKanal.Width = 30;
            tb_VonKanal.MaxLines = 1;
            tb_VonKanal.MaxLength = 255;
            tb_VonKanal.HorizontalAlignment = HorizontalAlignment.Left;
            tb_VonKanal.IsReadOnly = false;
            tb_VonKanal.Margin = new Thickness(0, 1, 0, 0);            
            panelyskalierung.Children.Add(tb_VonKanal);
            // bei Änderung Histogramm aktualisieren
            tb_VonKanal.PreviewKeyDown += new KeyEventHandler(tb_diagramm_tastendruck);

            Label trennung4 = new Label();
            trennung4.Content = " bis ";            
            trennung4.Foreground = Brushes.Silver;
            trennung4.FontSize = 9;
            panelyskalierung.Children.Add(trennung4);
            
            tb_BisKanal = new TextBox();
            tb_BisKanal.Text = h_letzter_kanal.ToString();
            tb_BisKanal.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_BisKanal.Foreground = Brushes.WhiteSmoke;
            tb_BisKanal.BorderThickness = new Thickness(0.0);
            tb_BisKanal.Height = 22;
            tb_BisKanal.Width = 30;
            tb_BisKanal.MaxLines = 1;
            tb_BisKanal.MaxLength = 255;
            tb_BisKanal.HorizontalAlignment = HorizontalAlignment.Left;
            tb_BisKanal.IsReadOnly = false;
            tb_BisKanal.Margin = new Thickness(0, 1, 0, 0);
            panelyskalierung.Children.Add(tb_BisKanal);
            // bei Änderung Histogramm aktualisieren
            tb_BisKanal.PreviewKeyDown += new KeyEventHandler(tb_diagramm_tastendruck); 

            // Y-Achsen-Skalierung für Histogramm
            Label txtyskalierung = new Label();
            txtyskalierung.Content = "     Y-Skalierung ";            
            txtyskalierung.Foreground = Brushes.Silver;
            txtyskalierung.FontSize = 9;
            panelyskalierung.Children.Add(txtyskalierung);
            // The auto radio button drives tb_h_skalierung through two bindings below. While auto
            // is checked the field is read-only and grey, and redraws write the current maximum
            // into it. With manual chosen it is editable and light.
            rb_h_skalierung_auto = new RadioButton();
            rb_h_skalierung_auto.GroupName = "h_skalierung";
            rb_h_skalierung_auto.Content = new Label() { Content = "automatisch  ", FontSize = 9, Foreground = Brushes.Silver };
            rb_h_skalierung_auto.IsChecked = true;
            panelyskalierung.Children.Add(rb_h_skalierung_auto);
            rb_h_skalierung_manuell = new RadioButton();
            rb_h_skalierung_manuell.GroupName = "h_skalierung";
            rb_h_skalierung_manuell.Content = new Label() { Content = "manuelles Skalenmaximum", FontSize = 9, Foreground = Brushes.Silver };
            rb_h_skalierung_manuell.IsChecked = false;
            panelyskalierung.Children.Add(rb_h_skalierung_manuell);            
            tb_h_skalierung = new TextBox();
            tb_h_skalierung.Text = h_skalierung.ToString();
            tb_h_skalierung.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_h_skalierung.Foreground = Brushes.WhiteSmoke;
            tb_h_skalierung.BorderThickness = new Thickness(0.0);
            tb_h_skalierung.Height = 22;
            tb_h_skalierung.Width = 50;
            tb_h_skalierung.MaxLines = 1;
            tb_h_skalierung.MaxLength = 255;
            tb_h_skalierung.HorizontalAlignment = HorizontalAlignment.Left;
            tb_h_skalierung.IsReadOnly = false;
            tb_h_skalierung.Margin = new Thickness(0, 1, 0, 0);
            panelyskalierung.Children.Add(tb_h_skalierung);
            // bei Änderung Histogramm aktualisieren
            tb_h_skalierung.PreviewKeyDown += new KeyEventHandler(tb_diagramm_tastendruck);
            // One-way bindings keep the scale field in step with the radio group without any
            // handler code. The converter maps true to grey and false to WhiteSmoke.
            tb_h_skalierung.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding("IsChecked") { Source = rb_h_skalierung_auto });
            tb_h_skalierung.SetBinding(Label.ForegroundProperty, new Binding("IsChecked") { Source = rb_h_skalierung_auto, Converter = new BoolescherFarbKonverter() });
            cb_h_logarithmische_skala = new CheckBox();
            cb_h_logarithmische_skala.Content = new Label() { Content = "log. Skala", FontSize = 9, Foreground = Brushes.Silver };
            cb_h_logarithmische_skala.IsChecked = false;
            panelyskalierung.Children.Add(cb_h_logarithmische_skala);
            // A click flips a separate flag, histogramm_skala_logarithmisch. The drawing code
            // reads only that flag, never the checkbox state.
            cb_h_logarithmische_skala.Click += new RoutedEventHandler(histogramm_y_skala_umschalten);

            // Radioaktivität identifizieren
            if (referenzspektrum.Count > 0)
            {
                Label ident = new Label();
                ident.Content = "   ʘ";                
                ident.Foreground = Brushes.Silver;
                ident.FontSize = 9;
                panelyskalierung.Children.Add(ident);
                ident.MouseLeftButtonUp += new MouseButtonEventHandler(strahlungsquelle_identifizieren);
                ident.MouseRightButtonUp += new MouseButtonEventHandler(strahlungsquelle_identifizieren);
                ident.MouseEnter += new MouseEventHandler(c_maus_drueber);
                ident.MouseLeave += new MouseEventHandler(c_maus_nicht_mehr_drueber);
                ident.ToolTip = "Automatische Identifikation\r\nder Strahlungsquelle";
            }


            // Panel rechts: Skala mittlere Energie
            StackPanel spenergieskala = new StackPanel();
            spenergieskala.Background = lgb2;
            grundlayout.Children.Add(spenergieskala);
            Grid.SetRow(spenergieskala, 1);
            Grid.SetColumn(spenergieskala, 4);
            Grid.SetRowSpan(spenergieskala, 5);
            iHistogramm = new Image();
            dvHistogramm = new DrawingVisual();
            DrawingContext dchistogramm = dvHistogramm.RenderOpen();
            // Placeholder picture until the first real redraw: a 1024 x 300 frame with a rising
            // ramp of 256 bars, where bar n sits at x = 4n and has height n.
            dchistogramm.DrawRectangle(new SolidColorBrush(Colors.DarkSlateGray) { Opacity = 0.8 }, new Pen(Brushes.Black, 2), new Rect(0, 0, 1024, 300));
            for (int n = 0; n < 256; n++)
            {
                dchistogramm.DrawRectangle(Brushes.Orange, new Pen(Brushes.Black, 1), new Rect(n * 4, 300 - n, 2, n));
            }
            dchistogramm.Close();
            // The DrawingVisual is rendered into a 96-dpi bitmap that becomes the panel's
            // background brush. messwerte_darstellen repeats this at the same size on every
            // redraw, so the picture stretches with the panel instead of being laid out again.
            RenderTargetBitmap boshistogramm = new RenderTargetBitmap(1024, 300, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            boshistogramm.Render(dvHistogramm);
            iHistogramm.Source = boshistogramm;
            ibHistogramm = new ImageBrush(boshistogramm);
            spHistogramm = new StackPanel();
            spHistogramm.Background = ibHistogramm;
            // Right-click saves this panel, with a caption, as a PNG.
            spHistogramm.MouseRightButtonUp += new MouseButtonEventHandler(histogramm_rendern);
            grundlayout.Children.Add(spHistogramm);
            Grid.SetRow(spHistogramm, 2);
            Grid.SetColumn(spHistogramm, 1);
            Grid.SetColumnSpan(spHistogramm, 3);


            // Panel links: Skalierung Objektaktivität
            StackPanel spobjektaktivitaetskala = new StackPanel();
            spobjektaktivitaetskala.Background = lgb2;
            grundlayout.Children.Add(spobjektaktivitaetskala);
            Grid.SetRow(spobjektaktivitaetskala, 1);
            Grid.SetColumn(spobjektaktivitaetskala, 0);
            Grid.SetRowSpan(spobjektaktivitaetskala, 5);


            // Panel unten: Y-Skalierung Zeitverlauf Zerfälle
            DockPanel panelzeitverlaufskalierung = new DockPanel();
            panelzeitverlaufskalierung.Background = lgb1;
            grundlayout.Children.Add(panelzeitverlaufskalierung);
            Grid.SetRow(panelzeitverlaufskalierung, 3);
            Grid.SetColumn(panelzeitverlaufskalierung, 1);
            Grid.SetColumnSpan(panelzeitverlaufskalierung, 3);
            Label zeitverlaufx = new Label();
            zeitverlaufx.Content = "Zeitverlauf der Zerfallsrate";            
            zeitverlaufx.Foreground = Brushes.White;
            zeitverlaufx.FontSize = 9;
            panelzeitverlaufskalierung.Children.Add(zeitverlaufx);

            // Y-Achsen-Skalierung für Zeitverlaufsdiagramm
            Label zeitverlaufy = new Label();
            zeitverlaufy.Content = "     Y-Skalierung ";
            zeitverlaufy.Foreground = Brushes.Silver;
            zeitverlaufy.FontSize = 9;
            zeitverlaufy.Margin = new Thickness(97, 0, 0, 0);
            panelzeitverlaufskalierung.Children.Add(zeitverlaufy);
            rb_z_skalierung_auto = new RadioButton();
            rb_z_skalierung_auto.GroupName = "z_skalierung";
            rb_z_skalierung_auto.Content = new Label() { Content = "automatisch  ", FontSize = 9, Foreground = Brushes.Silver };
            rb_z_skalierung_auto.IsChecked = true;
            panelzeitverlaufskalierung.Children.Add(rb_z_skalierung_auto);
            rb_z_skalierung_manuell = new RadioButton();
            rb_z_skalierung_manuell.GroupName = "z_skalierung";            
            rb_z_skalierung_manuell.Content = new Label() { Content = "manuelles Skalenmaximum", FontSize = 9, Foreground = Brushes.Silver };
            rb_z_skalierung_manuell.IsChecked = false;
            panelzeitverlaufskalierung.Children.Add(rb_z_skalierung_manuell);            
            tb_z_skalierung = new TextBox();
            tb_z_skalierung.Text = z_skalierung.ToString();
            tb_z_skalierung.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_z_skalierung.Foreground = Brushes.WhiteSmoke;
            tb_z_skalierung.BorderThickness = new Thickness(0.0);
            tb_z_skalierung.Height = 22;
            tb_z_skalierung.Width = 50;
            tb_z_skalierung.MaxLines = 1;
            tb_z_skalierung.MaxLength = 255;
            tb_z_skalierung.HorizontalAlignment = HorizontalAlignment.Left;
            tb_z_skalierung.IsReadOnly = false;
            tb_z_skalierung.Margin = new Thickness(0, 1, 0, 0);
            panelzeitverlaufskalierung.Children.Add(tb_z_skalierung);
            // bei Änderung Histogramm aktualisieren
            tb_z_skalierung.PreviewKeyDown += new KeyEventHandler(tb_diagramm_tastendruck);
            tb_z_skalierung.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding("IsChecked") { Source = rb_z_skalierung_auto });
            tb_z_skalierung.SetBinding(Label.ForegroundProperty, new Binding("IsChecked") { Source = rb_z_skalierung_auto, Converter = new BoolescherFarbKonverter() });

            // Same placeholder scheme for the time course, at 1024 x 256 with a goldenrod ramp.
            iVerlauf = new Image();
            dvVerlauf = new DrawingVisual();
            DrawingContext dczeit = dvVerlauf.RenderOpen();
            dczeit.DrawRectangle(new SolidColorBrush(Colors.MidnightBlue) { Opacity = 0.7 }, new Pen(Brushes.Black, 2), new Rect(0, 0, 1024, 256));
            for (int n = 0; n < 256; n++)
            {
                dczeit.DrawRectangle(Brushes.Goldenrod, new Pen(Brushes.Black, 1), new Rect(n * 4, 256 - n, 2, n));
            }
            dczeit.Close();
            RenderTargetBitmap boszeit = new RenderTargetBitmap(1024, 256, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            boszeit.Render(dvVerlauf);
            iVerlauf.Source = boszeit;
            ibVerlauf = new ImageBrush(boszeit);
            spZeitverlauf = new StackPanel();
            spZeitverlauf.Background = ibVerlauf;
            grundlayout.Children.Add(spZeitverlauf);
            Grid.SetRow(spZeitverlauf, 4);
            Grid.SetColumn(spZeitverlauf, 1);
            Grid.SetColumnSpan(spZeitverlauf, 3);
            spZeitverlauf.MouseRightButtonUp += new MouseButtonEventHandler(zeitverlauf_rendern);


            // Panel am unteren Ende: Leiste mit Ergebnis und Bedienschaltflächen
            DockPanel panelunten = new DockPanel();
            panelunten.Background = lgb1;
            grundlayout.Children.Add(panelunten);
            Grid.SetRow(panelunten, 5);
            Grid.SetColumn(panelunten, 1);
            Grid.SetColumnSpan(panelunten, 3);
            Label txt7 = new Label();
            txt7.Content = "Entropie-Gewinnung: ";
            txt7.Foreground = Brushes.White;
            txt7.FontSize = 9;
            panelunten.Children.Add(txt7);
            // Read-only counters showing the lengths of the raw and the debiased bit strings, set
            // on every redraw.
            tb_rohbits = new TextBox();
            tb_rohbits.Text = "0";
            tb_rohbits.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_rohbits.Foreground = Brushes.Gray;
            tb_rohbits.BorderThickness = new Thickness(0.0);
            tb_rohbits.Height = 22;
            tb_rohbits.Width = 80;
            tb_rohbits.MaxLines = 1;
            tb_rohbits.MaxLength = 255;
            tb_rohbits.HorizontalAlignment = HorizontalAlignment.Left;
            tb_rohbits.IsReadOnly = true;
            tb_rohbits.Margin = new Thickness(0, 1, 0, 0);            
            panelunten.Children.Add(tb_rohbits);
            Label txt8 = new Label();
            txt8.Content = "Rohbits       ";
            txt8.Foreground = Brushes.Silver;
            txt8.FontSize = 9;
            panelunten.Children.Add(txt8);
            tb_otpbits = new TextBox();
            tb_otpbits.Text = "0";
            tb_otpbits.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_otpbits.Foreground = Brushes.Gray;
            tb_otpbits.BorderThickness = new Thickness(0.0);
            tb_otpbits.Height = 22;
            tb_otpbits.Width = 60;
            tb_otpbits.MaxLines = 1;
            tb_otpbits.MaxLength = 255;
            tb_otpbits.HorizontalAlignment = HorizontalAlignment.Left;
            tb_otpbits.IsReadOnly = true;
            tb_otpbits.Margin = new Thickness(0, 1, 0, 0);            
            panelunten.Children.Add(tb_otpbits);
            // Docking this box and the label after it to the right, with LastChildFill off, keeps
            // the OTP counter at the right edge and the raw counter on the left.
            DockPanel.SetDock(tb_otpbits, Dock.Right);
            Label txt9 = new Label();
            txt9.Content = "Generierte OTP-Bits nach Entropie-Destillation: ";
            txt9.Foreground = Brushes.Silver;
            txt9.FontSize = 9;
            panelunten.Children.Add(txt9);
            DockPanel.SetDock(txt9, Dock.Right);
            panelunten.LastChildFill = false;


            // Beschriftung des Panels mittlere Energie
            Label txt3 = new Label();
            txt3.Content = "ᴓ Energie";            
            txt3.Foreground = Brushes.Silver;
            txt3.FontSize = 9;
            spenergieskala.Children.Add(txt3);


            // Panel rechts: Skalenwerte mittlere Energie
            iSkala1 = new Image();
            dvSkala1 = new DrawingVisual();
            DrawingContext dcskala1 = dvSkala1.RenderOpen();
            dcskala1.DrawRectangle(lgb2, null, new Rect(0, 0, 50, 500));
            dcskala1.DrawRectangle(lgb3, new Pen(Brushes.Silver, 1), new Rect(15, 0, 20, 500));
            dcskala1.DrawRectangle(new SolidColorBrush(Colors.DarkSlateGray) { Opacity = 0.6 }, new Pen(Brushes.Black, 1), new Rect(15, 0, 20, 200));
            dcskala1.DrawLine(new Pen(Brushes.Black, 3), new Point(15, 200), new Point(35, 200));
            dcskala1.DrawLine(new Pen(Brushes.Silver, 1), new Point(15, 201), new Point(35, 201));
            dcskala1.Close();
            RenderTargetBitmap boskala1 = new RenderTargetBitmap(50, 500, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            boskala1.Render(dvSkala1);
            iSkala1.Source = boskala1;
            ibSkala1 = new ImageBrush(boskala1) { Opacity = 0.5 };
            spSkala1 = new StackPanel();
            spSkala1.Background = ibSkala1;
            grundlayout.Children.Add(spSkala1);
            Grid.SetRow(spSkala1, 2);
            Grid.SetColumn(spSkala1, 4);
            Grid.SetRowSpan(spSkala1, 3);


            // Bedienelemente auf dem Panel Aktivität
            Label txt1 = new Label();
            txt1.Content = "ᴓ Imp./Min.";            
            txt1.Foreground = Brushes.Silver;
            txt1.FontSize = 9;
            spobjektaktivitaetskala.Children.Add(txt1);


            // Panel links: aus Aktivität berechnete Skalenwerte
            iSkala2 = new Image();
            dvSkala2 = new DrawingVisual();
            DrawingContext dcskala2 = dvSkala2.RenderOpen();
            dcskala2.DrawRectangle(lgb2, null, new Rect(0, 0, 50, 500));
            dcskala2.DrawRectangle(lgb3, new Pen(Brushes.Silver, 1), new Rect(15, 0, 20, 500));
            dcskala2.DrawRectangle(new SolidColorBrush(Colors.DarkSlateGray) { Opacity = 0.6 }, new Pen(Brushes.Black, 1), new Rect(15, 0, 20, 200));
            dcskala2.DrawLine(new Pen(Brushes.Black, 3), new Point(15, 200), new Point(35, 200));
            dcskala2.DrawLine(new Pen(Brushes.Silver, 1), new Point(15, 201), new Point(35, 201));            
            dcskala2.Close();
            RenderTargetBitmap boskala2 = new RenderTargetBitmap(50, 500, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            boskala2.Render(dvSkala2);
            iSkala2.Source = boskala2;
            ibSkala2 = new ImageBrush(boskala2) { Opacity = 0.6 }; 
            spSkala2 = new StackPanel();
            spSkala2.Background = ibSkala2;
            grundlayout.Children.Add(spSkala2);
            Grid.SetRow(spSkala2, 2);
            Grid.SetColumn(spSkala2, 0);
            Grid.SetRowSpan(spSkala2, 3);       


            // Panel unten: aktuelle Dosisleistung
            StackPanel spstrahlungsrate = new StackPanel();
            spstrahlungsrate.Background = lgb2;
            grundlayout.Children.Add(spstrahlungsrate);
            Grid.SetRow(spstrahlungsrate, 6);
            Grid.SetColumn(spstrahlungsrate, 0);
            StackPanel spwarnsymbol = new StackPanel();
            spwarnsymbol.Background = lgb2;
            grundlayout.Children.Add(spwarnsymbol);
            Grid.SetRow(spwarnsymbol, 6);
            Grid.SetColumn(spwarnsymbol, 4);
            StackPanel spbedienung = new StackPanel();
            grundlayout.Children.Add(spbedienung);
            Grid.SetRow(spbedienung, 6);
            Grid.SetColumn(spbedienung, 1);

            // Diskriminatorschwelle
            DockPanel dpschwelle = new DockPanel();
            spbedienung.Children.Add(dpschwelle);
            Label txt5 = new Label();
            txt5.Content = "Diskriminatorschwelle";            
            txt5.Foreground = Brushes.Silver;
            txt5.FontSize = 9;
            dpschwelle.Children.Add(txt5);
            // Discriminator threshold: a local maximum in the sample stream counts as a peak only
            // if its raw value is strictly above this.
            tb_Diskriminatorschwelle = new TextBox();
            tb_Diskriminatorschwelle.Text = thr_hoch.ToString();
            tb_Diskriminatorschwelle.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_Diskriminatorschwelle.Foreground = Brushes.WhiteSmoke;
            tb_Diskriminatorschwelle.BorderThickness = new Thickness(0.0);
            tb_Diskriminatorschwelle.Height = 22;
            tb_Diskriminatorschwelle.Width = 30;
            tb_Diskriminatorschwelle.MaxLines = 1;
            tb_Diskriminatorschwelle.MaxLength = 255;
            tb_Diskriminatorschwelle.HorizontalAlignment = HorizontalAlignment.Left;
            tb_Diskriminatorschwelle.IsReadOnly = false;
            tb_Diskriminatorschwelle.Margin = new Thickness(0, 2, 0, 10);
            dpschwelle.Children.Add(tb_Diskriminatorschwelle);

            // Zeitverlaufsdiagramm Auflösung dh. Anzahl vom Zeitsintervallen
            DockPanel dpintervall = new DockPanel();
            dpintervall.Margin = new Thickness(0, -3, 0, -3);
            spbedienung.Children.Add(dpintervall);
            Label txt14 = new Label();
            txt14.Content = "Auflösung Zeitverlauf ";            
            txt14.Foreground = Brushes.Silver;
            txt14.FontSize = 9;
            dpintervall.Children.Add(txt14);
            // Number of equal time slices the run is cut into for the time-course chart. A new
            // array of this size is made at each run start.
            tb_ZeitverlaufAufloesung = new TextBox();
            tb_ZeitverlaufAufloesung.Text = zeitverlauf_aufloesung.ToString();
            tb_ZeitverlaufAufloesung.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_ZeitverlaufAufloesung.Foreground = Brushes.WhiteSmoke;
            tb_ZeitverlaufAufloesung.BorderThickness = new Thickness(0.0);
            tb_ZeitverlaufAufloesung.Height = 22;
            tb_ZeitverlaufAufloesung.Width = 30;
            tb_ZeitverlaufAufloesung.MaxLines = 1;
            tb_ZeitverlaufAufloesung.MaxLength = 255;
            tb_ZeitverlaufAufloesung.HorizontalAlignment = HorizontalAlignment.Left;
            tb_ZeitverlaufAufloesung.IsReadOnly = false;
            tb_ZeitverlaufAufloesung.Margin = new Thickness(0, 2, 0, 10);
            dpintervall.Children.Add(tb_ZeitverlaufAufloesung);

            // Aktivitäts-Schwelle für sofortige Erkennung von hochenergetischen Zerfallsereignissen
            DockPanel dpalarm = new DockPanel();
            spbedienung.Children.Add(dpalarm);
            Label txt4 = new Label();
            txt4.Content = "Hochenergieschwelle ";            
            txt4.Foreground = Brushes.Silver;
            txt4.FontSize = 9;
            dpalarm.Children.Add(txt4);
            // A counted peak whose raw value is above this threshold also fades in the red warning
            // symbol.
            tb_Hochenergieschwelle = new TextBox();
            tb_Hochenergieschwelle.Text = thr_achtung.ToString();
            tb_Hochenergieschwelle.Background = new SolidColorBrush(eingabefeld_hintergrund_farbe);
            tb_Hochenergieschwelle.Foreground = Brushes.WhiteSmoke;
            tb_Hochenergieschwelle.BorderThickness = new Thickness(0.0);
            tb_Hochenergieschwelle.Height = 22;
            tb_Hochenergieschwelle.Width = 30;
            tb_Hochenergieschwelle.MaxLines = 1;
            tb_Hochenergieschwelle.MaxLength = 255;
            tb_Hochenergieschwelle.HorizontalAlignment = HorizontalAlignment.Left;
            tb_Hochenergieschwelle.IsReadOnly = false;
            tb_Hochenergieschwelle.Margin = new Thickness(0, 2, 0, 10);
            dpalarm.Children.Add(tb_Hochenergieschwelle);

            // Start Button
            btn_start = new Button();
            btn_start.Content = "Start";
            btn_start.Style = buttonstyle;
            btn_start.Width = 150;
            btn_start.Height = 25;
            btn_start.Click += new RoutedEventHandler(messung_beginnen);
            grundlayout.Children.Add(btn_start);
            Grid.SetRow(btn_start, 6);
            Grid.SetColumn(btn_start, 2);

            // Abbruch Button
            btn_abbrechen = new Button();
            btn_abbrechen.Content = "Abbrechen";
            btn_abbrechen.Style = buttonstyle;
            btn_abbrechen.Width = 150;
            btn_abbrechen.Height = 25;
            btn_abbrechen.Click += new RoutedEventHandler(messung_abbrechen);
            btn_abbrechen.Visibility = Visibility.Hidden;
            grundlayout.Children.Add(btn_abbrechen);
            Grid.SetRow(btn_abbrechen, 6);
            Grid.SetColumn(btn_abbrechen, 2);

            // Panel Bedienung - Strahlenschutz
            DockPanel dpdosis = new DockPanel();
            grundlayout.Children.Add(dpdosis);
            Grid.SetRow(dpdosis, 6);
            Grid.SetColumn(dpdosis, 3);
            // Dose text. messwerte_darstellen replaces it with the computed dose rate and an
            // activity estimate on a second line.
            lDosis = new Label();
            lDosis.Content = "☢ -,-- μSv/h";            
            lDosis.Foreground = Brushes.Silver;
            lDosis.FontFamily = new FontFamily("Arial Unicode MS");
            lDosis.FontSize = 16;
            lDosis.HorizontalAlignment = HorizontalAlignment.Center;
            lDosis.Margin = new Thickness(0, 20, 0, 0);
            dpdosis.Children.Add(lDosis);
            DockPanel.SetDock(lDosis, Dock.Top);
            dpdosis.LastChildFill = false;

            // Copyright
            DockPanel dpcopyright = new DockPanel();
            grundlayout.Children.Add(dpcopyright);
            Grid.SetRow(dpcopyright, 6);
            Grid.SetColumn(dpcopyright, 3);
            Label lCopy = new Label();
            lCopy.Content = copyright;            
            lCopy.Foreground = Brushes.Silver;
            lCopy.FontSize = 7.5;
            lCopy.HorizontalAlignment = HorizontalAlignment.Right;
            dpcopyright.Children.Add(lCopy);
            DockPanel.SetDock(lCopy, Dock.Bottom);
            dpcopyright.LastChildFill = false;

            // Strahlungssymbol
            Path strahlungssymbol = new Path();
            strahlungssymbol.Stroke = System.Windows.Media.Brushes.Black;
            strahlungssymbol.StrokeThickness = 3;
            strahlungssymbol.Fill = System.Windows.Media.Brushes.Yellow;
            StreamGeometry sgstrahlungssymbol = new StreamGeometry();
            sgstrahlungssymbol.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext sgstrahlungssymbol_context = sgstrahlungssymbol.Open())
            {
                sgstrahlungssymbol_context.BeginFigure(new System.Windows.Point(17, 7), true, true);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(40, 40), true, false);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(0, 36), true, false);
                sgstrahlungssymbol_context.BeginFigure(new System.Windows.Point(63, 7), true, true);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(40, 40), true, false);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(80, 36), true, false);
                sgstrahlungssymbol_context.BeginFigure(new System.Windows.Point(57, 76), true, true);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(40, 40), true, false);
                sgstrahlungssymbol_context.LineTo(new System.Windows.Point(23, 76), true, false);
                sgstrahlungssymbol_context.BeginFigure(new System.Windows.Point(30, 40), true, true);
                sgstrahlungssymbol_context.ArcTo(new System.Windows.Point(50, 40), new System.Windows.Size(10, 10), 360, true, System.Windows.Media.SweepDirection.Counterclockwise, true, false);
                sgstrahlungssymbol_context.ArcTo(new System.Windows.Point(30, 40), new System.Windows.Size(10, 10), 360, true, System.Windows.Media.SweepDirection.Counterclockwise, true, false);
            }
            // Freezing makes the geometry unchangeable, so WPF can share it in rendering without
            // copies.
            sgstrahlungssymbol.Freeze();
            strahlungssymbol.Data = sgstrahlungssymbol;
            strahlungssymbol.Stretch = Stretch.Uniform;
            // Starts at scale zero, so the symbol is invisible until radioact_animieren plays da1
            // from 1.1 back to 0 for each counted peak. Stretch Uniform fits the symbol to its
            // cell, and the render origin scales it about its centre.
            tScale1 = new ScaleTransform(0, 0);
            strahlungssymbol.RenderTransform = tScale1;
            strahlungssymbol.RenderTransformOrigin = new System.Windows.Point(0.5,0.5);
            spstrahlungsrate.Children.Add(strahlungssymbol);

            // Warnsymbol
            achtung = new Path();
            achtung.Stroke = System.Windows.Media.Brushes.Black;
            achtung.StrokeThickness = 3;
            achtung.Fill = System.Windows.Media.Brushes.Red;
            StreamGeometry sgachtung = new StreamGeometry();
            sgachtung.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext sgachtung_context = sgachtung.Open())
            {
                sgachtung_context.BeginFigure(new System.Windows.Point(2, 5), true, true);
                sgachtung_context.LineTo(new System.Windows.Point(18, 5), true, false);
                sgachtung_context.LineTo(new System.Windows.Point(12,60), true, false);
                sgachtung_context.LineTo(new System.Windows.Point(8,60), true, false);
                sgachtung_context.BeginFigure(new System.Windows.Point(9,70), true, true);
                sgachtung_context.ArcTo(new System.Windows.Point(10,70), new System.Windows.Size(5,5), 360, true, System.Windows.Media.SweepDirection.Counterclockwise, true, false);                
            }
            sgachtung.Freeze();
            achtung.Data = sgachtung;
            achtung.Stretch = Stretch.Uniform;
            // Invisible until achtung_animieren runs da2, which fades it from full opacity to 0
            // over 8 s.
            achtung.Opacity = 0;
            spwarnsymbol.Children.Add(achtung);

            // Vermutete Radioaktivität
            spStrahlungsquelle = new StackPanel();
            spStrahlungsquelle.VerticalAlignment = VerticalAlignment.Center;
            grundlayout.Children.Add(spStrahlungsquelle);
            Grid.SetRow(spStrahlungsquelle, 2);
            Grid.SetColumn(spStrahlungsquelle, 1);
            Grid.SetColumnSpan(spStrahlungsquelle, 3);
            lSQIdent1 = new Label();
            lSQIdent1.Content = "Wahrscheinlichste Quellen";
            lSQIdent1.Foreground = Brushes.Orange;
            lSQIdent1.FontSize = 18;
            lSQIdent1.HorizontalAlignment = HorizontalAlignment.Center;
            spStrahlungsquelle.Children.Add(lSQIdent1);            
            lStrahlungsquelle = new Label();
            lStrahlungsquelle.Content = "Radionuklid";
            lStrahlungsquelle.Foreground = Brushes.Yellow;
            lStrahlungsquelle.FontSize = 24;
            lStrahlungsquelle.HorizontalAlignment = HorizontalAlignment.Center;
            // Hovering dims the result. Leaving starts tda3, which slides the panel away by
            // animating its margin.
            lStrahlungsquelle.MouseLeave += new MouseEventHandler(strahlungsquelle_ausblenden);
            lStrahlungsquelle.MouseEnter += new MouseEventHandler(strahlungsquelle_effekt);
            spStrahlungsquelle.Children.Add(lStrahlungsquelle);
            spStrahlungsquelle.Visibility = Visibility.Hidden;

            // nach Abschluss der Oberflächenkonstruktion und Display-Inizialisierung wird das Fenster generiert
            Fenster.Content = grundlayout;            
            // The button image and the autonomous timer are set up in fenster_finalisieren after
            // Loaded, so no run can begin before the window exists.
            Fenster.Loaded += new RoutedEventHandler(fenster_finalisieren);

            // Timer für autonome Messung
            t_autonome_messung = new DispatcherTimer();
            // Four-second delay before each autonomous or repeated run. autonome_messung_starten
            // stops the timer after one tick, and messung_beendet starts it again in repeated
            // mode.
            t_autonome_messung.Interval = TimeSpan.FromSeconds(4);
            t_autonome_messung.Tick += new EventHandler(autonome_messung_starten);

            // parallele Schnittstelle ermitteln         
            Console.WriteLine("Parallele Schnittstelle wird ermittelt ...");
            String psname = "";
            String psport = "";
            // Scans every Plug and Play device through WMI for a caption naming the parallel port,
            // in English or German wording. If several devices match, the last one seen wins.
            ManagementClass searchforPar = new ManagementClass("Win32_PnPEntity");
            foreach (ManagementObject tmpMmtObj in searchforPar.GetInstances())
            {
                String s = tmpMmtObj.Properties["Caption"].Value as string;
                if (s != null)
                {
                    if (s.Contains("PCI Parallel Port (" + parallele_schnittstelle.ToUpper()) ||
                        s.Contains("Druckeranschluss (" + parallele_schnittstelle.ToUpper()))
                    {
                        psport = tmpMmtObj.Properties["DeviceID"].Value as string;
                        psname = s;
                    }
                }
            }
            int dataRegister = 0;
            // Second WMI pass over resource allocations. Each Dependent path holds a device ID in
            // quotes, with doubled backslashes, after '='. These are collapsed and compared with
            // the DeviceID found above. The first matching Antecedent that names a StartingAddress
            // supplies the data register; later matches are skipped because dataRegister is no
            // longer 0.
            ManagementClass searchResources = new ManagementClass("Win32_PnPAllocatedResource");
            foreach (ManagementObject tmpMmtObj in searchResources.GetInstances())
            {
                String sDependent = tmpMmtObj.Properties["Dependent"].Value as string;
                String[] elements = sDependent.Split("=".ToCharArray());
                String deviceId = elements[1].Replace("\\\\", "\\").Replace("\"", "");
                if (deviceId == psport)
                {
                    if (dataRegister == 0)
                    {
                        String antecedent = tmpMmtObj.Properties["Antecedent"].Value as string;
                        if (antecedent.Contains("StartingAddress"))
                        {
                            // Takes the text after the first '=' with its quotes removed and reads
                            // it as a decimal address.
                            dataRegister = Convert.ToInt32(antecedent.Split("=".ToCharArray())[1].Replace("\"", ""));                            
                        }
                    }
                }
            }

            // If no port is found, Start is hidden, but the window still opens so that stored
            // files can be loaded, overlaid and compared.
            if (dataRegister == 0)
            {
                Console.WriteLine("Parallele Schnittstelle nicht gefunden");
                btn_start.Visibility = Visibility.Hidden;
            }
            else
            {
                Console.WriteLine("Port: " + psname + " (" + psport + ") --> Adresse " + dataRegister + "\n");
                // Static copy of the address, which the measurement thread passes to every Input
                // call.
                Program.dataRegister = dataRegister;
                // Parallelen Port vorbereiten
                int statusRegister = dataRegister + 1;
                int controlRegister = dataRegister + 2;
                int dataECP = dataRegister + 0x400;
                int controlECP = dataRegister + 0x402;

                // Bestätigungssignale für die Input-Funktion vorbereiten
                Output(Convert.ToUInt16(controlRegister), 237);
                Output(Convert.ToUInt16(controlECP), 120);
                Output(Convert.ToUInt16(controlRegister), 237);

                Console.WriteLine("Gamma-Spektroskopie - " + messobjekt);
                Console.WriteLine("Messdauer: " + messdauer_in_sekunden.ToString() + " Sekunden");
            }

            // Show comes before Run. Application.Run(Fenster) then runs the dispatcher loop until
            // that window closes, after which Main returns and the process ends.
            Fenster.Show();
            Application dieAnwendung = new Application();
            dieAnwendung.Run(Fenster);
        }


        /// <summary>
        /// Anpassung des bereits generierten Fensters
        /// </summary>
        private static void fenster_finalisieren(object sender, RoutedEventArgs e)
        {            
            // Builds the button image once the window has loaded. Freezing the brush makes it
            // unchangeable, so both buttons can use the same instance.
            ib_btn_back1 = new ImageBrush(BitmapFrame.Create(_imageStream_btn_back1));            
            ib_btn_back1.Stretch = Stretch.Fill;
            ib_btn_back1.Freeze();            
            btn_start.Background = ib_btn_back1;
            btn_abbrechen.Background = ib_btn_back1;

            // automatische Messung starten
            if (ausfuehrungsmodus.StartsWith("Auto"))
            {
                // Autonomous and repeated modes both start their first run only after the timer's
                // 4 s delay.
                t_autonome_messung.Start();
            }
            if (ausfuehrungsmodus.StartsWith("Konsekutiv"))
            {
                t_autonome_messung.Start();
            }
        }


        /// <summary>
        /// UI-Responses
        /// </summary>
        private static void b_maus_drueber(Object sender, RoutedEventArgs e)
        {
            ((UIElement)sender).Effect = new BlurEffect();
        }
        /// <summary>
        /// Removes the blur set by b_maus_drueber when the pointer leaves.
        /// </summary>
        private static void b_maus_nicht_mehr_drueber(Object sender, RoutedEventArgs e)
        {
            ((UIElement)sender).Effect = null;
        }
        /// <summary>
        /// The c_ handlers recolour any Control on hover: white while the pointer is over it,
        /// silver again when it leaves.
        /// </summary>
        private static void c_maus_drueber(Object sender, RoutedEventArgs e)
        {
            ((Control)sender).Foreground = System.Windows.Media.Brushes.White;
        }
        private static void c_maus_nicht_mehr_drueber(Object sender, RoutedEventArgs e)
        {
            ((Control)sender).Foreground = System.Windows.Media.Brushes.Silver;
        }
        /// <summary>
        /// Hovering the result blurs its title and dims the names. This stays until the next
        /// identification resets both.
        /// </summary>
        private static void strahlungsquelle_effekt(Object sender, RoutedEventArgs e)
        {            
            lSQIdent1.Effect = new BlurEffect();
            lStrahlungsquelle.Opacity = 0.3;
        }
        private static void strahlungsquelle_ausblenden(Object sender, RoutedEventArgs e)
        {
            // Starts tda3 on the panel margin. Because of HoldEnd, the panel stays slid away until
            // strahlungsquelle_identifizieren removes the animation.
            spStrahlungsquelle.BeginAnimation(StackPanel.MarginProperty, tda3);
        }


        /// <summary>
        /// Verarbeitung von Bedienereingaben für Histogrammdarstellung
        /// </summary>
        private static void tb_diagramm_tastendruck(Object sender, KeyEventArgs e)
        {
            // Only Enter applies the input. It re-reads the object name and both channel bounds,
            // clamps each to 0..255, and redraws at once on the UI thread. A bound that does not
            // parse gets its previous value written back.
            if (e.Key == Key.Return)
            {
                // erster Kanal
                try
                {
                    messobjekt = tb_messobjekt.Text;
                    h_erster_kanal = Convert.ToInt32(tb_VonKanal.Text);
                    if (h_erster_kanal < 0)
                    {
                        h_erster_kanal = 0;
                        tb_VonKanal.Text = h_erster_kanal.ToString();
                    }
                    if (h_erster_kanal > 255)
                    {
                        h_erster_kanal = 255;
                        tb_VonKanal.Text = h_erster_kanal.ToString();
                    }
                }
                catch
                {
                    tb_VonKanal.Text = h_erster_kanal.ToString();
                }

                // letzter Kanal
                try
                {
                    h_letzter_kanal = Convert.ToInt32(tb_BisKanal.Text);
                    if (h_letzter_kanal < 0)
                    {
                        h_letzter_kanal = 0;
                        tb_BisKanal.Text = h_letzter_kanal.ToString();
                    }
                    if (h_letzter_kanal > 255)
                    {
                        h_letzter_kanal = 255;
                        tb_BisKanal.Text = h_letzter_kanal.ToString();
                    }
                }
                catch
                {
                    tb_BisKanal.Text = h_letzter_kanal.ToString();
                }
                // The argument is null because messwerte_darstellen never reads its parameter.
                messwerte_darstellen(null);
            }
        }


        /// <summary>
        /// Messung abbrechen
        /// </summary>
        private static void messung_abbrechen(Object sender, RoutedEventArgs e)
        {
            // Only clears the run flag. The worker thread sees it at its next loop test, then
            // still writes both result files and queues messung_beendet, which resets the controls
            // again.
            fortsetzen = false;
            btn_start.Visibility = Visibility.Visible;
            btn_abbrechen.Visibility = Visibility.Hidden;
            tb_Diskriminatorschwelle.IsReadOnly = false;
            tb_Diskriminatorschwelle.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_ZeitverlaufAufloesung.IsReadOnly = false;
            tb_ZeitverlaufAufloesung.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_Hochenergieschwelle.IsReadOnly = false;
            tb_Hochenergieschwelle.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_messdauer.IsReadOnly = false;
            tb_messdauer.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_distanz.IsReadOnly = false;
            tb_distanz.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            ladesymbol.Fill = System.Windows.Media.Brushes.Silver;
            ladesymbol.IsEnabled = true;
            subtrahiersymbol.Fill = System.Windows.Media.Brushes.Silver;
            subtrahiersymbol.IsEnabled = true;            

            // --> Ausführung bei wiederholter Messung wieder in Interaktiven Modus
            if (ausfuehrungsmodus.StartsWith("Konsekutiv"))
            {
                // Stopping the timer and switching the mode to interactive here, before the
                // worker's messung_beendet runs, keeps that handler from starting another run.
                t_autonome_messung.Stop();
                ausfuehrungsmodus = "Interaktiv";
                Fenster.Title = programm + " - Version " + programmversion + " - " + ausfuehrungsmodus;
            }
        }


        /// <summary>
        /// Erfassung und Auswertung der Messdaten
        /// </summary>
        private static void messung_beginnen(Object sender, RoutedEventArgs e)
        {
            // eine abgebrochene Messung schreibt womöglich noch ihre Dateien: erst abwarten
            if (laufende_messung != null) laufende_messung.AsyncWaitHandle.WaitOne();
            // Locks the run parameters while measuring; messung_beendet undoes exactly these
            // changes, and messung_abbrechen undoes all of them except the overlay icon.
            btn_start.Visibility = Visibility.Hidden;
            btn_abbrechen.Visibility = Visibility.Visible;
            tb_Diskriminatorschwelle.IsReadOnly = true;
            tb_Diskriminatorschwelle.Foreground = System.Windows.Media.Brushes.Gray;
            tb_ZeitverlaufAufloesung.IsReadOnly = true;
            tb_ZeitverlaufAufloesung.Foreground = System.Windows.Media.Brushes.Gray;
            tb_Hochenergieschwelle.IsReadOnly = true;
            tb_Hochenergieschwelle.Foreground = System.Windows.Media.Brushes.Gray;
            tb_messdauer.IsReadOnly = true;
            tb_messdauer.Foreground = System.Windows.Media.Brushes.Gray;
            tb_distanz.IsReadOnly = true;
            tb_distanz.Foreground = System.Windows.Media.Brushes.Gray;
            ladesymbol.Fill = System.Windows.Media.Brushes.Gray;
            ladesymbol.IsEnabled = false;
            subtrahiersymbol.Fill = System.Windows.Media.Brushes.Gray;
            subtrahiersymbol.IsEnabled = false;
            ueberlagerungssymbol.Fill = System.Windows.Media.Brushes.Gray;
            ueberlagerungssymbol.IsEnabled = false;
            // A new run drops any overlay loaded from a file.
            ueberlagerung_anzeigen = false;

            // --> prüfen ob alle Eingaben valide sind
            try
            {
                // The duration is read as whole seconds and assigned before the distance is
                // parsed. If only the distance fails, the new duration stays and just the two
                // texts are rewritten. A duration under 1 s becomes 1, and a distance under 0.1 mm
                // becomes 0.1.
                messobjekt = tb_messobjekt.Text;

                // Messdauer
                messdauer_in_sekunden = Convert.ToInt32(tb_messdauer.Text);
                sensordistanz = Convert.ToDouble(tb_distanz.Text);
                if (messdauer_in_sekunden < 1)
                {
                    messdauer_in_sekunden = 1;
                    tb_messdauer.Text = messdauer_in_sekunden.ToString();
                }
                if (sensordistanz < 0.1)
                {
                    sensordistanz = 0.1;
                    tb_distanz.Text = sensordistanz.ToString();
                }
            }
            catch
            {
                tb_messdauer.Text = messdauer_in_sekunden.ToString();
                tb_distanz.Text = sensordistanz.ToString();
            }

            // Diskriminatorschwelle
            try
            {
                // ToUInt16 throws on negative text or values above 65535, and the catch writes
                // back the last accepted value. Values of 255 and above are cut to 254.
                thr_hoch = Convert.ToUInt16(tb_Diskriminatorschwelle.Text);
                if (thr_hoch < 0) 
                {
                    thr_hoch = 0;
                    tb_Diskriminatorschwelle.Text = thr_hoch.ToString();
                }
                if (thr_hoch > 254)
                {
                    thr_hoch = 254;
                    tb_Diskriminatorschwelle.Text = thr_hoch.ToString();          
                }                    
            }
            catch
            {
                tb_Diskriminatorschwelle.Text = thr_hoch.ToString();
            }

            // Zeitverlauf Intervalle
            try
            {
                // At least 3 slices are enforced; no upper bound is applied.
                zeitverlauf_aufloesung = Convert.ToInt32(tb_ZeitverlaufAufloesung.Text);
                if (zeitverlauf_aufloesung < 3)
                {
                    zeitverlauf_aufloesung = 3;
                    tb_ZeitverlaufAufloesung.Text = zeitverlauf_aufloesung.ToString();
                }
            }
            catch
            {
                tb_ZeitverlaufAufloesung.Text = zeitverlauf_aufloesung.ToString();
            }

            // Hochenergieschwelle 
            try
            {
                // Kept within 1..255. Text that does not parse as an unsigned 16-bit number brings
                // back the last accepted value.
                thr_achtung = Convert.ToUInt16(tb_Hochenergieschwelle.Text);
                if (thr_achtung < 1)
                {
                    thr_achtung = 1;
                    tb_Hochenergieschwelle.Text = thr_achtung.ToString();
                }
                if (thr_achtung > 255)
                {
                    thr_achtung = 255;
                    tb_Hochenergieschwelle.Text = thr_achtung.ToString();  
                }
            }
            catch
            {
                tb_Hochenergieschwelle.Text = thr_achtung.ToString();
            }                

            // Kanalbezogenen Darstellungsbereich
            try
            {
                // Same clamping of the display range as on Enter in tb_diagramm_tastendruck.
                h_erster_kanal = Convert.ToInt32(tb_VonKanal.Text);
                if (h_erster_kanal < 0)
                {
                    h_erster_kanal = 0;
                    tb_VonKanal.Text = h_erster_kanal.ToString();
                }
                if (h_erster_kanal > 255)
                {
                    h_erster_kanal = 255;
                    tb_VonKanal.Text = h_erster_kanal.ToString();
                }      
            }
            catch
            {
                tb_VonKanal.Text = h_erster_kanal.ToString();
            }
            try
            {
                h_letzter_kanal = Convert.ToInt32(tb_BisKanal.Text);
                if (h_letzter_kanal < 0)
                {
                    h_letzter_kanal = 0;
                    tb_BisKanal.Text = h_letzter_kanal.ToString();
                }
                if (h_letzter_kanal > 255)
                {
                    h_letzter_kanal = 255;
                    tb_BisKanal.Text = h_letzter_kanal.ToString();
                }              
            }
            catch
            {
                tb_BisKanal.Text = h_letzter_kanal.ToString();
            }

            // Messung in neuen Thread starten
            FunktionsDelegatOhneArgumente fod = new FunktionsDelegatOhneArgumente(messung);
            laufende_messung = fod.BeginInvoke(null, null);        
        }


        /// <summary>
        /// Messung ausführen
        /// </summary>
        private static void messung()
        {            
            // Fresh arrays each run, so counts from an earlier run or a loaded file never mix in.
            // The UI thread reads these same static fields whenever a queued redraw runs.
            vka = new long[anzahl_kanaele];
            vka_peak = new int[anzahl_kanaele];
            // Sized from the slice count that was checked just before the thread started.
            zeitverlauf = new int[zeitverlauf_aufloesung];
            gelesen = 0;
            startzeit = System.DateTime.Now;
            endzeit = System.DateTime.Now;
            fortsetzen = true;
            letzter_wert = 0;
            aufsteigende_flanke = false;
            absteigende_flanke = false;
            anzahl_peaks = 0;
            summe_peak_energie = 0;

            // Time of the previous counted peak. It starts at the run start, so the first gap runs
            // from the start to the first peak.
            DateTime letzterPeakZeitpunkt = startzeit;
            DateTime aktuelleZeitAufDerUhr = startzeit;
            // Holds four successive gaps between counted peaks. iterator counts from 0 to 3 and is
            // reset when a group of four is complete.
            TimeSpan[] zeitvergangenHoch = new TimeSpan[4];
            int iterator = 0;
            bool[] flipflop = new bool[2];
            List<bool> flipflops = new List<bool>();

            // Rohbits
            roh_bitsequenz = "";
            // The bit strings start empty for each run.
            otp_bitsequenz = "";

            // Anzeige auf Null
            object[] argumente = { 6, "" };
            // The array argumente is passed as the argument list of messwerte_darstellen. Its contents
            // are not read there; it only satisfies the delegate signature.
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), argumente);
            
            // Busy loop with one sample per pass and no wait. gelesen therefore reflects the read
            // rate, and the loop ends only when fortsetzen becomes false.
            while (fortsetzen)
            {
                try
                {
                    // Reads the data register through the native port call. Channel = round(wert /
                    // 255 × 255), which is the sample itself for values 0..255. A larger value
                    // indexes past the 256-entry array, and the catch below prints a read error
                    // and skips the sample.
                    ushort wert = Input(Convert.ToUInt16(dataRegister));
                    int energie = Convert.ToInt32((wert / 255d) * (anzahl_kanaele - 1));
                    vka[energie]++;
   
                    // The clock is read once per sample and used both for the peak gaps and for
                    // the end-of-run test.
                    aktuelleZeitAufDerUhr = DateTime.Now;

                    // Flanken erkennen
                    if (wert > letzter_wert)
                    {
                        aufsteigende_flanke = true;
                        if (absteigende_flanke) absteigende_flanke = false;
                    }
                    if (wert < letzter_wert)
                    {
                        absteigende_flanke = true;
                        if (aufsteigende_flanke)
                        {
                            aufsteigende_flanke = false;

                            // Peak gefunden
                            if (letzter_wert > thr_hoch)
                            {
                                anzahl_peaks++;
                                // The peak channel uses the same mapping as the sample channel
                                // above.
                                int peakenergie = Convert.ToInt32((letzter_wert / 255d) * (anzahl_kanaele - 1));
                                vka_peak[peakenergie]++;
                                summe_peak_energie += peakenergie;
                                // The slice is chosen from the previous peak's time. With 120 s in
                                // 50 slices, a previous peak at 60 s gives 60 / 120 × 50 = 25.
                                int zeitverlauf_intervall = (int)(((letzterPeakZeitpunkt - startzeit).TotalSeconds / messdauer_in_sekunden) * zeitverlauf_aufloesung);
                                zeitverlauf[zeitverlauf_intervall]++;

                                // Rohbits zum Ansatz zufällige Rohdatenerzeugung
                                zeitvergangenHoch[iterator++] = aktuelleZeitAufDerUhr.Subtract(letzterPeakZeitpunkt);
                                Console.WriteLine(zeitvergangenHoch[iterator - 1].ToString() + " Hoch " + letzter_wert);
                                if (iterator == 4)
                                {
                                    if (zeitvergangenHoch[0] < zeitvergangenHoch[1])
                                    {
                                        flipflop[0] = true;
                                        roh_bitsequenz += "1";
                                    }
                                    else
                                    {
                                        flipflop[0] = false;
                                        roh_bitsequenz += "0";
                                    }
                                    if (zeitvergangenHoch[1] > zeitvergangenHoch[2])
                                    {
                                        flipflop[1] = true;
                                        roh_bitsequenz += "1";
                                    }
                                    else
                                    {
                                        flipflop[1] = false;
                                        roh_bitsequenz += "0";
                                    }
                                    iterator = 0;

                                    // erste Bit-Destillation mittels Von Neumann Entzerrung
                                    if (flipflop[0] == false && flipflop[1] == true) otp_bitsequenz += "0";
                                    if (flipflop[0] == true && flipflop[1] == false) otp_bitsequenz += "1";
                                }

                                // UI work is queued to the window's dispatcher; this thread never
                                // touches controls directly.
                                Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatOhneArgumente(radioact_animieren));

                                // thr_achtung is compared with the raw sample value, like
                                // thr_hoch.
                                if (letzter_wert > thr_achtung)
                                {
                                    Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatOhneArgumente(achtung_animieren));
                                }

                                // Redraws are throttled by peak spacing. A gap over 1 s redraws
                                // after this peak, a gap under 40 ms after every 80th peak, and
                                // anything between after every 8th. High rates therefore queue
                                // fewer full redraws.
                                if (aktuelleZeitAufDerUhr.Subtract(letzterPeakZeitpunkt).TotalSeconds > 1)
                                {
                                    Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), argumente);
                                }
                                else if (aktuelleZeitAufDerUhr.Subtract(letzterPeakZeitpunkt).TotalSeconds < 0.04)
                                {
                                    if (anzahl_peaks % 80 == 0)
                                    {
                                        Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), argumente);
                                    }
                                }
                                else
                                {
                                    if (anzahl_peaks % 8 == 0)
                                    {
                                        Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), argumente);
                                    }
                                }
                                // Updated only for counted peaks, so the next gap and the next
                                // slice are measured from this peak.
                                letzterPeakZeitpunkt = aktuelleZeitAufDerUhr;  
                            }
                        }
                    }

                    // Stored after the edge handling, so the next sample is compared with this
                    // one. gelesen counts only samples that went through without an exception.
                    letzter_wert = wert;
                    gelesen++;
                }
                catch
                {
                    Console.WriteLine("Lesefehler");
                }

                // ist die Messdauer erreicht, Messung beenden
                TimeSpan messdauer = aktuelleZeitAufDerUhr - startzeit;
                if (messdauer > TimeSpan.FromSeconds(messdauer_in_sekunden))
                {
                    fortsetzen = false;
                    Console.WriteLine(messdauer.ToString() + " --> " + gelesen.ToString() + " gelesen");
                }
            }

            // --> Auswertung Histogramm
            int max = 0;
            // Console summary: for every channel with samples, the sample and peak counts; for
            // channels with peaks also samples × (duration / reads) / peaks. Example: 120 s and 1
            // 200 000 reads give 0.0001 s per read, so a channel with 500 samples and 5 peaks
            // prints 0.01 s.
            for (int energie = 0; energie < anzahl_kanaele; energie++)
            {
                if (vka[energie] > 0)
                {
                    if (vka_peak[energie] > 0)
                    {
                        Console.WriteLine("Kanal " + energie + ": " + vka[energie] + " Messungen --> " + vka_peak[energie] + " Ereignisse, " + ((vka[energie] * (messdauer_in_sekunden / gelesen)) / vka_peak[energie]) + " Sek Dauer");
                        if (vka_peak[energie] > max)
                        {
                            max = vka_peak[energie];
                        }
                    }
                    else
                    {
                        Console.WriteLine("Kanal " + energie + ": " + vka[energie] + " Messungen --> " + vka_peak[energie] + " Ereignisse");
                    }
                }
            }
            // The end time is taken after the loop and the console summary, so it lies slightly
            // after the last sample.
            endzeit = System.DateTime.Now;
            Console.WriteLine(anzahl_peaks.ToString() + " Ereignisse");
            // Becquerel as peaks per set duration: 600 peaks over 120 s prints 5.
            Console.WriteLine((anzahl_peaks / messdauer_in_sekunden).ToString() + " Bq");
            Console.WriteLine("Mittlere Energie eines Ereignisses: " + ((double)summe_peak_energie / anzahl_peaks).ToString());
            Console.WriteLine((messdauer_in_sekunden / gelesen).ToString() + " Sek. pro Messung");
            Console.WriteLine("Hoechster Kanalwert: " + max);

            // Anzeiger aktualisieren
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), argumente);

            // --> Datei erstellen und Ergebnisse abspeichern
            String dateiname = "VKA-Messung_" + messobjekt + "_" + startzeit.Year.ToString() + string.Format("{0:0#}", startzeit.Month) + string.Format("{0:0#}", startzeit.Day) + string.Format("{0:0#}", startzeit.Hour) + string.Format("{0:0#}", startzeit.Minute) + "-" + endzeit.Year.ToString() + string.Format("{0:0#}", endzeit.Month) + string.Format("{0:0#}", endzeit.Day) + string.Format("{0:0#}", endzeit.Hour) + string.Format("{0:0#}", endzeit.Minute) + ".txt";
            // The name is built from prefix, object, then start and end, each as year and
            // two-digit month, day, hour and minute, joined as <start>-<end>.
            // messdateiname_zerlegen reads the end time back from this layout. If the object text
            // cannot be part of a file name, the writer throws and the catch only prints the
            // error.
            try
            {
                StreamWriter dateiinhalt = new StreamWriter(dateiname);
                try
                {
                    // First line "<elapsed> --> <reads> gelesen". The loaders take the duration
                    // from before the arrow and the read count from index 5 after their character
                    // split.
                    dateiinhalt.Write(endzeit.Subtract(startzeit).ToString() + " --> " + gelesen.ToString() + " gelesen\r\n");
                    for (int energie = 0; energie < anzahl_kanaele; energie++)
                    {
                        if (vka[energie] > 0)
                        {
                            if (vka_peak[energie] > 0)
                            {
                                // Channel lines keep the form "Kanal <n>: <samples> Messungen -->
                                // <peaks> Ereignisse…", so that a split on spaces puts channel,
                                // samples and peaks at indices 1, 2 and 5 for the loaders.
                                dateiinhalt.Write("Kanal " + energie + ": " + vka[energie] + " Messungen --> " + vka_peak[energie] + " Ereignisse, " + ((vka[energie] * (messdauer_in_sekunden / gelesen)) / vka_peak[energie]) + " Sek Dauer\r\n");
                            }
                            else
                            {
                                dateiinhalt.Write("Kanal " + energie + ": " + vka[energie] + " Messungen --> " + vka_peak[energie] + " Ereignisse\r\n");
                            }
                        }
                    }
                        dateiinhalt.Write(anzahl_peaks.ToString() + " Ereignisse\r\n");
                        dateiinhalt.Write((anzahl_peaks / messdauer_in_sekunden).ToString() + " Bq\r\n");
                        dateiinhalt.Write("Mittlere Energie eines Ereignisses: " + ((double)summe_peak_energie / anzahl_peaks).ToString() + "\r\n");
                        dateiinhalt.Write((messdauer_in_sekunden / gelesen).ToString() + " Sek. pro Messung\r\n");
                        dateiinhalt.Write("Hoechster Kanalwert: " + max + "\r\n");
                        // The slice-count line must come before the slice lines, because the
                        // loader allocates the slice array when it reads it. Only non-empty slices
                        // are written.
                        dateiinhalt.Write("Zeitverlauf Intervalle: " + zeitverlauf_aufloesung + "\r\n");
                        for (int i = 0; i < zeitverlauf_aufloesung; i++)
                        {
                            if (zeitverlauf[i] > 0)
                            {
                                dateiinhalt.Write("Intervall " + i + ": " + zeitverlauf[i] + " Ereignisse \r\n");
                            }
                        }
                        dateiinhalt.Write("Diskriminatorschwelle: " + thr_hoch + "\r\n");
                        dateiinhalt.Write("Generierte Rohbits: \r\n");
                        dateiinhalt.Write(roh_bitsequenz + "\r\n");
                        dateiinhalt.Write("Generierte OTP-Bitsequenz: \r\n");
                        dateiinhalt.Write(otp_bitsequenz + "\r\n");
                }
                finally { if (dateiinhalt != null) dateiinhalt.Dispose(); }
            }
            catch (Exception ex) { Console.WriteLine("Schreibfehler " + dateiname + ": " + ex.Message); }

            // zweite Datei erstellen für Darstellung mit Excel
            dateiname = "VKA-Messung_" + messobjekt + "_" + startzeit.Year.ToString() + string.Format("{0:0#}", startzeit.Month) + string.Format("{0:0#}", startzeit.Day) + string.Format("{0:0#}", startzeit.Hour) + string.Format("{0:0#}", startzeit.Minute) + "-" + endzeit.Year.ToString() + string.Format("{0:0#}", endzeit.Month) + string.Format("{0:0#}", endzeit.Day) + string.Format("{0:0#}", endzeit.Hour) + string.Format("{0:0#}", endzeit.Minute) + ".csv";
            try
            {
                // CSV with semicolon separators and one row for every channel, empty ones
                // included, for spreadsheet import.
                StreamWriter dateiinhalt = new StreamWriter(dateiname);
                try
                {
                    dateiinhalt.Write("\"Kanal\";\"Messungen\";\"Anzahl Peaks\"\r\n");
                    for (int energie = 0; energie < anzahl_kanaele; energie++)
                    {
                        dateiinhalt.Write(energie + ";" + vka[energie] + ";" + vka_peak[energie] + "\r\n");
                    }
                }
                finally { if (dateiinhalt != null) dateiinhalt.Dispose(); }
            }
            catch (Exception ex) { Console.WriteLine("Schreibfehler " + dateiname + ": " + ex.Message); }

            // Queued after the final redraw on the same dispatcher at the same priority, so the
            // last picture is drawn before the controls are re-enabled, and only once both files
            // are written, since autonomous mode closes the window and ends the process there.
            object[] argumente_beendet = { null, "" };
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messung_beendet), argumente_beendet);
        }


        /// <summary>
        /// Messung beendet
        /// </summary>
        private static void messung_beendet(Object[] objekte)
        {
            // Runs on the UI thread after the worker has written its files. It re-enables the
            // parameter fields and all three toolbar icons.
            btn_start.Visibility = Visibility.Visible;
            btn_abbrechen.Visibility = Visibility.Hidden;
            tb_Diskriminatorschwelle.IsReadOnly = false;
            tb_Diskriminatorschwelle.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_ZeitverlaufAufloesung.IsReadOnly = false;
            tb_ZeitverlaufAufloesung.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_Hochenergieschwelle.IsReadOnly = false;
            tb_Hochenergieschwelle.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_messdauer.IsReadOnly = false;
            tb_messdauer.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            tb_distanz.IsReadOnly = false;
            tb_distanz.Foreground = System.Windows.Media.Brushes.WhiteSmoke;
            ladesymbol.Fill = System.Windows.Media.Brushes.Silver;
            ladesymbol.IsEnabled = true;
            subtrahiersymbol.Fill = System.Windows.Media.Brushes.Silver;
            subtrahiersymbol.IsEnabled = true;
            ueberlagerungssymbol.Fill = System.Windows.Media.Brushes.Silver;
            ueberlagerungssymbol.IsEnabled = true;

            // --> bei wiederholter Messung nächste Messung starten, bei autonomer Messung Fenster schließen
            if (ausfuehrungsmodus.StartsWith("Konsekutiv"))
            {
                // Repeated mode: the timer starts the next run after 4 s, so runs follow each
                // other until an abort switches the mode to interactive.
                t_autonome_messung.Start();
            }
            if (ausfuehrungsmodus.StartsWith("Auto"))
            {
                ausfuehrungsmodus = "Interaktiv";
                Fenster.Title = programm + " - Version " + programmversion + " - " + ausfuehrungsmodus;
                // Closing the only window ends Application.Run, and with it the process.
                Fenster.Close();
            }
        }


        /// <summary>
        /// Wiederholte selbsttätige Messung
        /// </summary>
        private static void autonome_messung_starten(Object sender, EventArgs e)
        {
            // Stopping the timer after the call makes each timer start produce exactly one run.
            messung_beginnen(null, null);
            t_autonome_messung.Stop();
        }

        
        /// <summary>
        /// Histogramm auf lineare oder logarithmische Skala umschalten
        /// </summary>
        private static void histogramm_y_skala_umschalten(Object sender, EventArgs e)
        {
            // Toggles regardless of the checkbox state. Both start unchecked, so they agree as
            // long as the checkbox click is the only caller.
            if (histogramm_skala_logarithmisch == false)
            {
                histogramm_skala_logarithmisch = true;
            }
            else
            {
                histogramm_skala_logarithmisch = false;
            }
            messwerte_darstellen(null);
        }


        /// <summary>
        /// Wechsel der Messvariante zwischen Objektmessung, Raumluftmessung (Aerosole) und Raumluftmessung (Radon)
        /// </summary>
        private static void messvariante_aendern(Object sender, EventArgs e)
        {
            // Cycles Messobjekt → Radon-Messung → Aerosol-Aktivität → Messobjekt. Only the object
            // variant shows the distance field, because only its activity estimate uses the
            // distance.
            if (messvariante.StartsWith("Messo"))
            {
                messvariante = "Radon-Messung";
                ldistanz.Visibility = Visibility.Hidden;
                tb_distanz.Visibility = Visibility.Hidden;
            }
            else if (messvariante.StartsWith("Radon"))
            {
                messvariante = "Aerosol-Aktivität";
                ldistanz.Visibility = Visibility.Hidden;
                tb_distanz.Visibility = Visibility.Hidden;
            }
            else if (messvariante.StartsWith("Aerosol"))
            {
                messvariante = "Messobjekt";
                ldistanz.Visibility = Visibility.Visible;
                tb_distanz.Visibility = Visibility.Visible;
            }
            lmessobjekt.Content = messvariante;
            // The redraw recomputes the activity estimate for the new variant.
            messwerte_darstellen(null);
        }


        /// <summary>
        /// Animation Strahlungssymbol bei Zählimpuls
        /// </summary>
        private static void radioact_animieren()
        {
            // Starting da1 again on both axes replaces any pulse still running, so rapid peaks
            // restart the shrink from 1.1.
            tScale1.BeginAnimation(ScaleTransform.ScaleXProperty, da1);
            tScale1.BeginAnimation(ScaleTransform.ScaleYProperty, da1);
        }


        /// <summary>
        /// Animation "Hochenergieereignis detektiert" bei Zählimpuls hoher Energie
        /// </summary>
        private static void achtung_animieren()
        {           
            // rotes Warnsymbol bei Zählimpuls hoher Energie
            achtung.BeginAnimation(Path.OpacityProperty, da2);
        }


        /// <summary>
        /// Messwerte darstellen
        /// </summary>
        private static void messwerte_darstellen(Object[] messreihe)
        {
            // Histogramm aller Messwerte darstellen
            DrawingContext dc = dvHistogramm.RenderOpen();
            // Redraws the histogram, the time course, both side scales, the bit counters and the
            // dose text from the shared static state. It runs only on the UI thread, either queued
            // by the worker or called by handlers, and never reads its argument. The grid lines
            // mark quarters of the 1024 x 300 drawing.
            dc.DrawRectangle(Brushes.DarkSlateGray, new Pen(Brushes.Black, 2), new Rect(0, 0, 1024, 300));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.25), new Point(0, 75), new Point(1024, 75));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(0, 150), new Point(1024, 150));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.25), new Point(0, 225), new Point(1024, 225));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.25), new Point(256, 0), new Point(256, 300));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(512, 0), new Point(512, 300));
            dc.DrawLine(new Pen(Brushes.WhiteSmoke, 0.25), new Point(768, 0), new Point(768, 300));

            // --> Anpassung der Skalierung
            int max = 0;
            long max_u = 0;
            double divider = 0;
            // Both branches find the maxima, and divider = max / max_u scales the sample curve so
            // its tallest point matches the tallest peak bar. Example: max 50 and max_u 10 000
            // give 0.005, so a channel with 4 000 samples plots at 20 of 50, or 120 px of 300.
            if (rb_h_skalierung_auto.IsChecked == true)
            {
                // vorab muss man wissen, wie oft das häufigste Energiebin vorkommt
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    if (vka_peak[energie] > max)
                    {
                        max = vka_peak[energie];
                    }

                    if (vka[energie] > max_u)
                    {
                        max_u = vka[energie];
                    }
                }

                // Bezugsgröße schaffen, um auf eine dimensionslose Darstellung im Histogramm zu kommen
                divider = (double)max / max_u;
                // update des eigentlichen Skalenmaximums (das auf die dimensionslose Darstellung referenziert) beim Platzhalter
                tb_h_skalierung.Text = max.ToString();
            }
            else
            {
                // die dimensionslosen Messwerte auf die vom Benutzer geforderte Skale skalieren
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    if (vka_peak[energie] > max)
                    {
                        max = vka_peak[energie];
                    }

                    if (vka[energie] > max_u)
                    {
                        max_u = vka[energie];
                    }
                }

                // Bezugsgröße schaffen, um auf eine dimensionslose Darstellung im Histogramm zu kommen
                divider = (double)max / max_u;

                // richtigen Wert aus Eingabefeld holen, Prüfung ob Eingabefeld gültigen Wert beinhaltet 
                try
                {
                    // Manual mode keeps divider from the data but replaces max by the typed scale
                    // top. A value below 1, or text that does not parse, switches to automatic and
                    // returns at once; the next redraw then draws in automatic mode.
                    max = Convert.ToInt32(tb_h_skalierung.Text);
                    if (max < 1)
                    {
                        rb_h_skalierung_auto.IsChecked = true;
                        return;
                    }
                }
                catch
                {
                    rb_h_skalierung_auto.IsChecked = true;
                    return;
                }
            }

            // Histogramm zeichnen
            int betrachtete_kanaele = h_letzter_kanal - h_erster_kanal + 1;
            // Each shown channel gets the width w. The default range 5..100 covers 96 channels, so
            // w ≈ 10.67 px.
            double w = 1024.0 / betrachtete_kanaele;
            Point old = new Point();

            // Farbe für die überlagerte Messung
            SolidColorBrush farbescheinstreifen = new SolidColorBrush(Colors.DarkGreen) { Opacity = 0.5 };            
            // Log mode: heights are ln(value) / ln(max) × 300, with negative results and ln 0
            // clamped to 0. The labels show e^(ln max × k) for k = 1/4, 1/2, 3/4 and 1, so with
            // max 10 000 they read 10, 100, 1 000 and 10 000.
            if (histogramm_skala_logarithmisch == true)
            {
                double logmax = Math.Log(max);
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    double yachse = Math.Log(vka[energie] * divider) / logmax * 300;
                    if (yachse < 0) yachse = 0;
                    // The first channel sets the start point, so the first line drawn has zero
                    // length. The pen width w turns the polyline into a band that fills each
                    // channel's width.
                    if (old.X == 0 && old.Y == 0)
                    {
                        old.X = (energie - h_erster_kanal) * w + w * 0.5;
                        old.Y = 300 - yachse;
                    }
                    Point p = new Point((energie - h_erster_kanal) * w + w * 0.5, 300 - yachse);
                    dc.DrawLine(new Pen(Brushes.DarkBlue, w), old, p);
                    old = p;
                }
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    double height = Math.Log(vka_peak[energie]) / logmax * 300;
                    if (height < 0) height = 0;
                    dc.DrawRectangle(Brushes.Orange, new Pen(Brushes.Black, 1), new Rect((energie - h_erster_kanal) * w, 300 - height, w - 2, height));

                    // wenn die Ergebnisse einer vorigen Messung überlagert werden → Grafik gleich mit hinzufügen
                    if (ueberlagerung_anzeigen)
                    {
                        // Overlay bars use the current max, so the file's peak counts are drawn as
                        // raw counts on this scale, not rescaled to the measured run.
                        height = Math.Log(ueberlagerungs_peak[energie]) / logmax * 300;
                        if (height < 0) height = 0;
                        dc.DrawRectangle(farbescheinstreifen, new Pen(Brushes.Silver, 0.5), new Rect((energie - h_erster_kanal) * w, 300 - height, w - 2, height));
                    }
                }
                dc.DrawText(new FormattedText(Convert.ToInt32(Math.Exp(logmax / 4)).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 219));
                dc.DrawText(new FormattedText(Convert.ToInt32(Math.Exp(logmax / 2)).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 144));
                dc.DrawText(new FormattedText(Convert.ToInt32(Math.Exp(logmax * 0.75)).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 69));
                dc.DrawText(new FormattedText(Convert.ToInt32(Math.Exp(logmax)).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Impulse", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 2));
            }
            else
            {
                // Linear mode: the sample curve is drawn at samples × divider / max × 300 and the
                // peak bars at peaks / max × 300. Bars are 2 px narrower than w, which leaves a
                // gap between them.
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    if (old.X == 0 && old.Y == 0)
                    {
                        old.X = (energie - h_erster_kanal) * w + w * 0.5;
                        old.Y = 300 - (vka[energie] * divider) / max * 300;
                    }
                    Point p = new Point((energie - h_erster_kanal) * w + w * 0.5, 300 - (vka[energie] * divider) / max * 300);
                    dc.DrawLine(new Pen(Brushes.DarkBlue, w), old, p);
                    old = p;
                }
                for (int energie = h_erster_kanal; energie <= h_letzter_kanal; energie++)
                {
                    dc.DrawRectangle(Brushes.Orange, new Pen(Brushes.Black, 1), new Rect((energie - h_erster_kanal) * w, 300 - ((double)vka_peak[energie] / max) * 300, w - 2, ((double)vka_peak[energie] / max) * 300));

                    // wenn die Ergebnisse einer vorigen Messung überlagert werden → Grafik gleich mit hinzufügen
                    if (ueberlagerung_anzeigen)
                    {
                        dc.DrawRectangle(farbescheinstreifen, new Pen(Brushes.Silver, 0.5), new Rect((energie - h_erster_kanal) * w, 300 - ((double)ueberlagerungs_peak[energie] / max) * 300, w - 2, ((double)ueberlagerungs_peak[energie] / max) * 300));
                    }
                }

                // Value labels at quarter heights show max / 4, max / 2, 0.75 × max and max,
                // rounded.
                dc.DrawText(new FormattedText(Convert.ToInt32(max / 4.0).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 219));
                dc.DrawText(new FormattedText(Convert.ToInt32(max / 2.0).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 144));
                dc.DrawText(new FormattedText(Convert.ToInt32(max * 0.75).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 69));
                dc.DrawText(new FormattedText(max.ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Impulse", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(2, 2));
            }
            dc.DrawText(new FormattedText("Kanal", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(200, 2));
            // Channel labels at quarters of the range. For 5..100: 5 + 95 / 4 = 28.75 → 29, 52.5 →
            // 52 (Convert rounds halves to even), and 76.25 → 76.
            dc.DrawText(new FormattedText(Convert.ToInt32(h_erster_kanal + (betrachtete_kanaele - 1) / 4.0).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(250, 2));
            dc.DrawText(new FormattedText(Convert.ToInt32(h_erster_kanal + (betrachtete_kanaele - 1) / 2.0).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(506, 2));
            dc.DrawText(new FormattedText(Convert.ToInt32(h_erster_kanal + (betrachtete_kanaele - 1) * 0.75).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 12, Brushes.Silver), new Point(762, 2));
            dc.Close();
            // Rendered into a new bitmap that becomes the panel's background, as in Main.
            RenderTargetBitmap bos = new RenderTargetBitmap(1024, 300, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bos.Render(dvHistogramm);
            iHistogramm.Source = bos;
            ibHistogramm = new ImageBrush(bos);
            spHistogramm.Background = ibHistogramm;

            // Diagramm zeitlicher Verlauf Zählrate zeichnen
            try
            {
                // Everything from here down to the dose text sits in one try with an empty catch,
                // so an exception in any step skips the remaining displays for this redraw.
                DrawingContext dc2 = dvVerlauf.RenderOpen();
                dc2.DrawRectangle(Brushes.DarkBlue, new Pen(Brushes.Black, 2), new Rect(0, 0, 1024, 256));
                int max2 = 0;
                // Auto: max2 is the busiest slice, and the scale field shows it per minute. With
                // 120 s in 50 slices each slice is 2.4 s, so max2 = 12 shows 12 / 2.4 × 60 = 300.
                if (rb_z_skalierung_auto.IsChecked == true)
                {
                    // Ermittlung größtes Intervall 
                    for (int i = 0; i < zeitverlauf_aufloesung; i++)
                    {
                        if (zeitverlauf[i] > max2)
                        {
                            max2 = zeitverlauf[i];
                        }
                    }

                    // Skalenmaximum anzeigen
                    tb_z_skalierung.Text = ((max2 / (messdauer_in_sekunden / zeitverlauf_aufloesung)) * 60).ToString("0", CultureInfo.CreateSpecificCulture("de-DE"));
                }
                else
                {
                    // Skalengröße prüfen
                    try
                    {
                        // Manual: the typed per-minute value is turned back into counts per slice,
                        // 300 / 60 × 2.4 = 12. A result below 1, or text that does not parse,
                        // switches to auto and returns.
                        max2 = Convert.ToInt32((Convert.ToDouble(tb_z_skalierung.Text) / 60) * (messdauer_in_sekunden / zeitverlauf_aufloesung));
                        if (max2 < 1)
                        {
                            rb_z_skalierung_auto.IsChecked = true;
                            return;
                        }
                    }
                    catch
                    {
                        rb_z_skalierung_auto.IsChecked = true;
                        return;
                    }
                }

                Point old2 = new Point();
                // Slice i is drawn at x = i × 1024 / slices, with height count / max2 × 256.
                for (int i = 0; i < zeitverlauf_aufloesung; i++)
                {
                    // Linie zeichnen
                    if (old2.X == 0 && old2.Y == 0)
                    {
                        old2.X = i * (1024.0 / zeitverlauf_aufloesung);
                        old2.Y = 256 - (zeitverlauf[i] / (double)max2) * 256;
                    }
                    Point p = new Point(i * (1024.0 / zeitverlauf_aufloesung), 256 - (zeitverlauf[i] / (double)max2) * 256);
                    dc2.DrawLine(new Pen(Brushes.Silver, 2), old2, p);
                    old2 = p;
                }

                // Labels at quarter heights show the per-minute rate: max2 divided by the slice
                // length in seconds, times 15, 30, 45 and 60.
                dc2.DrawText(new FormattedText(((max2 / (messdauer_in_sekunden / zeitverlauf_aufloesung)) * 15).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(2, 181));
                dc2.DrawText(new FormattedText(((max2 / (messdauer_in_sekunden / zeitverlauf_aufloesung)) * 30).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(2, 119));
                dc2.DrawText(new FormattedText(((max2 / (messdauer_in_sekunden / zeitverlauf_aufloesung)) * 45).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(2, 55));
                dc2.DrawText(new FormattedText(((max2 / (messdauer_in_sekunden / zeitverlauf_aufloesung)) * 60).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Imp./Min.", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(2, 2));
                dc2.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(0, 128), new Point(1024, 128));
                dc2.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(256, 0), new Point(256, 256));
                dc2.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(512, 0), new Point(512, 256));
                dc2.DrawLine(new Pen(Brushes.WhiteSmoke, 0.5), new Point(768, 0), new Point(768, 256));
                // Time labels at the start and after 1/4, 1/2, 3/4 and all of the set duration, in
                // local short time format.
                dc2.DrawText(new FormattedText(startzeit.ToShortTimeString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(2, 236));
                dc2.DrawText(new FormattedText(startzeit.AddSeconds(messdauer_in_sekunden * 0.25).ToShortTimeString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(226, 236));
                dc2.DrawText(new FormattedText(startzeit.AddSeconds(messdauer_in_sekunden * 0.75).ToShortTimeString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(738, 236));
                dc2.DrawText(new FormattedText(startzeit.AddSeconds(messdauer_in_sekunden * 0.5).ToShortTimeString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(482, 236));
                dc2.DrawText(new FormattedText(startzeit.AddSeconds(messdauer_in_sekunden).ToShortTimeString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 18, Brushes.Silver), new Point(964, 236));

                // Durchschnitts-Plateaus einziehen
                if (fortsetzen == false)
                {
                    // After a run, the average of each quarter of the slices is drawn as a short
                    // orange stroke at each quarter line, going from the left quarter's level to
                    // the right one's. With 50 slices, i1 = 12 (12.5 rounds to even), i2 = 25 and
                    // i3 = 38 (37.5 rounds to even).
                    int i1 = Convert.ToInt32((double)zeitverlauf_aufloesung / 4);
                    int i2 = Convert.ToInt32((double)zeitverlauf_aufloesung / 2);
                    int i3 = Convert.ToInt32(zeitverlauf_aufloesung * 0.75);
                    int sum0, sum1, sum2, sum3;
                    sum0 = 0;
                    for (int i = 0; i < i1; i++) sum0 += zeitverlauf[i];
                    sum1 = 0;
                    for (int i = i1; i < i2; i++) sum1 += zeitverlauf[i];
                    sum2 = 0;
                    for (int i = i2; i < i3; i++) sum2 += zeitverlauf[i];
                    sum3 = 0;
                    for (int i = i3; i < zeitverlauf_aufloesung; i++) sum3 += zeitverlauf[i];
                    double p1 = (double)sum0 / i1;
                    double p2 = (double)sum1 / (i2 - i1);
                    double p3 = (double)sum2 / (i3 - i2);
                    double p4 = (double)sum3 / (zeitverlauf_aufloesung - i3);
                    dc2.DrawLine(new Pen(Brushes.Orange, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle }, new Point(236, 256 - (p1 / max2) * 256), new Point(276, 256 - (p2 / max2) * 256));
                    dc2.DrawLine(new Pen(Brushes.Orange, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle }, new Point(492, 256 - (p2 / max2) * 256), new Point(532, 256 - (p3 / max2) * 256));
                    dc2.DrawLine(new Pen(Brushes.Orange, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle }, new Point(748, 256 - (p3 / max2) * 256), new Point(788, 256 - (p4 / max2) * 256));
                }

                // Average counts per minute: during a run over the time elapsed so far, afterwards
                // over start to end. The thin horizontal line shows this average converted back to
                // counts per slice.
                double durchschnitt_bq_bzw_impm = 0;
                if (fortsetzen == true)
                {
                    durchschnitt_bq_bzw_impm = anzahl_peaks / ((System.DateTime.Now - startzeit).TotalSeconds) * 60;
                }
                else
                {
                    durchschnitt_bq_bzw_impm = anzahl_peaks / ((endzeit - startzeit).TotalSeconds) * 60;
                }
                dc2.DrawLine(new Pen(Brushes.Orange, 0.5), new Point(0, 256 - ((durchschnitt_bq_bzw_impm / 60) * (messdauer_in_sekunden / zeitverlauf_aufloesung) / max2) * 256), new Point(1024, 256 - ((durchschnitt_bq_bzw_impm / 60) * (messdauer_in_sekunden / zeitverlauf_aufloesung) / max2) * 256));
                dc2.Close();
                RenderTargetBitmap bos2 = new RenderTargetBitmap(1024, 256, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bos2.Render(dvVerlauf);
                iVerlauf.Source = bos2;
                ibVerlauf = new ImageBrush(bos2);
                spZeitverlauf.Background = ibVerlauf;


                // neue Anzeige der Skalenwerte 1
                double mittlere_energie = (double)summe_peak_energie / anzahl_peaks;
                // The energy marker height is ln(mean channel) / ln 255 × 500, so a mean of 16
                // gives about 250 px. The dark cover runs from the top down to the marker, leaving
                // the gradient below it visible.
                double hoehe_skalenwert1 = Math.Log(mittlere_energie) / Math.Log(255) * 500;
                DrawingContext dcs1 = dvSkala1.RenderOpen();
                dcs1.DrawRectangle(lgb2, null, new Rect(0, 0, 50, 500));
                dcs1.DrawRectangle(lgb3, new Pen(Brushes.Silver, 1), new Rect(15, 0, 20, 500));
                dcs1.DrawRectangle(new SolidColorBrush(Colors.DarkSlateGray) { Opacity = 0.6 }, new Pen(Brushes.Black, 1), new Rect(15, 0, 20, 500 - hoehe_skalenwert1));
                dcs1.DrawLine(new Pen(Brushes.Black, 3), new Point(15, 500 - hoehe_skalenwert1), new Point(35, 500 - hoehe_skalenwert1));
                dcs1.DrawLine(new Pen(Brushes.White, 1), new Point(15, 501 - hoehe_skalenwert1), new Point(35, 501 - hoehe_skalenwert1));
                dcs1.DrawText(new FormattedText(mittlere_energie.ToString("0.0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 14, Brushes.White), new Point(10, 500 - hoehe_skalenwert1 - 15));
                dcs1.Close();
                RenderTargetBitmap bos3 = new RenderTargetBitmap(50, 500, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bos3.Render(dvSkala1);
                iSkala1.Source = bos3;
                ibSkala1 = new ImageBrush(bos3) { Opacity = 0.6 };
                spSkala1.Background = ibSkala1;


                // neue Anzeige der Skalenwerte 2
                double log_durchschnitt = Math.Log(durchschnitt_bq_bzw_impm);
                // Rates under 1 per minute have a negative log and are drawn at the bottom.
                if (log_durchschnitt < 0) log_durchschnitt = 0;
                // Log scale reaching 40 000 per minute at the top: 200 per minute gives about 250
                // px.
                double hoehe_skalenwert2 = log_durchschnitt / Math.Log(40000) * 500;
                DrawingContext dcs2 = dvSkala2.RenderOpen();
                dcs2.DrawRectangle(lgb2, null, new Rect(0, 0, 50, 500));
                dcs2.DrawRectangle(lgb3, new Pen(Brushes.Silver, 1), new Rect(15, 0, 20, 500));
                dcs2.DrawRectangle(new SolidColorBrush(Colors.DarkSlateGray) { Opacity = 0.6 }, new Pen(Brushes.Black, 1), new Rect(15, 0, 20, 500 - hoehe_skalenwert2));
                dcs2.DrawLine(new Pen(Brushes.Black, 3), new Point(15, 500 - hoehe_skalenwert2), new Point(35, 500 - hoehe_skalenwert2));
                dcs2.DrawLine(new Pen(Brushes.White, 1), new Point(15, 501 - hoehe_skalenwert2), new Point(35, 501 - hoehe_skalenwert2));
                dcs2.DrawText(new FormattedText(durchschnitt_bq_bzw_impm.ToString("0.0", CultureInfo.CreateSpecificCulture("de-DE")), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial Black"), 14, Brushes.White), new Point(5, 500 - hoehe_skalenwert2 - 15));
                dcs2.Close();
                RenderTargetBitmap bos4 = new RenderTargetBitmap(50, 500, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bos4.Render(dvSkala2);
                iSkala2.Source = bos4;
                ibSkala2 = new ImageBrush(bos4) { Opacity = 0.6 };
                spSkala2.Background = ibSkala2;


                // Anzahl der gewonnenen Bits anzeigen
                tb_rohbits.Text = roh_bitsequenz.Length.ToString();
                // Both counters show string lengths, that is, the bits produced so far.
                tb_otpbits.Text = otp_bitsequenz.Length.ToString();


                // Strahlendosis anzeigen
                double dosisleistung = durchschnitt_bq_bzw_impm * mittlere_energie / 2000;
                // Dose = per-minute rate × mean channel / 2000, so 200 per minute with a mean of
                // 16 gives 1.60. The second line comes from geschaetzte_aktivitaet, called with
                // the rate per second.
                lDosis.Content = "☢ " + dosisleistung.ToString("0.00", CultureInfo.CreateSpecificCulture("de-DE")) + " μSv/h\r\n" + geschaetzte_aktivitaet(durchschnitt_bq_bzw_impm / 60);
            }
            catch { }
        }


        /// <summary>
        /// Messdateiname VKA-Messung_&lt;Objekt&gt;_&lt;Start&gt;-&lt;Ende&gt;.txt zerlegen: liefert das Ende der Messung
        /// (yyyyMMddHHmm), das Objekt ist alles zwischen dem ersten und dem letzten '_'. Ein Name
        /// außerhalb des Musters wirft, und das Objekt bleibt dann unverändert.
        /// </summary>
        private static DateTime messdateiname_zerlegen(String messdatei, out String objekt)
        {
            // Splits the path on '\\' only. Example: …\VKA-Messung_Probe_A_<start>-<end>.txt
            // splits on '_' into VKA-Messung, Probe, A and <start>-<end>.txt. Only this last part
            // is split on '-', so the dash in the prefix does no harm. Index 1 then holds the end,
            // whose first 12 digits give year, month, day, hour and minute.
            String[] messdateipfad = messdatei.Split("\\".ToCharArray());
            String[] messdateiname = messdateipfad[messdateipfad.Length - 1].Split("_".ToCharArray());
            String[] messdatumzeit = messdateiname[messdateiname.Length - 1].Split("-".ToCharArray());
            DateTime ende = new DateTime(
                Convert.ToInt32(messdatumzeit[1].Substring(0, 4)),
                Convert.ToInt32(messdatumzeit[1].Substring(4, 2)),
                Convert.ToInt32(messdatumzeit[1].Substring(6, 2)),
                Convert.ToInt32(messdatumzeit[1].Substring(8, 2)),
                Convert.ToInt32(messdatumzeit[1].Substring(10, 2)), 0, 0);
            // The object is the middle parts joined with '_' again, Probe_A in the example. With
            // only two '_' parts the count is 0 and the object becomes empty.
            objekt = String.Join("_", messdateiname, 1, messdateiname.Length - 2);
            return ende;
        }


        /// <summary>
        /// Laden einer vorhanden VKA-Messdatei
        /// </summary>
        private static void messung_aus_datei_einlesen(Object sender, RoutedEventArgs e)
        {
            // darf die aktuell laufende Messung nicht überschreiben
            if (fortsetzen == true)
            {
                return;
            }

            String messdatei = "";
            OpenFileDialog fileopendialog = new Microsoft.Win32.OpenFileDialog();
            fileopendialog.Title = "Vorhandene VKA-Messdatei öffnen";
            // Only .txt files are offered, since the loaders parse the text result format.
            fileopendialog.Filter = "VKA-Messdatei (*.txt)|*.txt";
            fileopendialog.DefaultExt = "txt";
            fileopendialog.Multiselect = false;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = fileopendialog.ShowDialog();
            if (result == true)
            {
                messdatei = fileopendialog.FileName;
            }
            else
            {
                return;
            }

            // Messdatei --> Messobjekt, beginn der Messung, Ende der Messung 
            // The object name and end time come from the file name, not the content. Files renamed
            // away from the VKA-Messung_<object>_<start>-<end> pattern fail here and are not
            // loaded.
            try
            {
                // The out parameter writes messobjekt directly, and the end time goes to the
                // shared endzeit. Both are set only if the name parses.
                endzeit = messdateiname_zerlegen(messdatei, out messobjekt);

                // --> Texteingabefeld für Messobjektebene aktualisieren
                tb_messobjekt.Text = messobjekt;
            }
            catch
            {
                return;
            }

            // Messdatei einlesen
            fortsetzen = false;
            StreamReader dateiinhalt = new StreamReader(messdatei);
            try
            {
                // erste Zeile lesen
                String zeile = dateiinhalt.ReadLine();
                // Same first-line split as the reference loader: duration before the arrow, read
                // count at index 5. startzeit is rebuilt as the end time minus the duration.
                String[] laufzahl = zeile.Split(" --> ".ToCharArray());
                TimeSpan messzeitspanne = new System.TimeSpan();
                TimeSpan.TryParse(laufzahl[0], out messzeitspanne);
                // --> Messdauer einlesen und im Texteingabefeld aktualisieren
                messdauer_in_sekunden = Convert.ToInt32(messzeitspanne.TotalSeconds);
                tb_messdauer.Text = messdauer_in_sekunden.ToString();
                // --> Anzahl gelesener Messwerte einlesen
                gelesen = Convert.ToInt64(laufzahl[5]);
                // --> Startzeitpunkt errechnen --> Endzeitpunkt aus Dateiname extrahiert
                startzeit = endzeit - messzeitspanne;

                // Hilfsvariablen initialisieren
                vka = new long[anzahl_kanaele];
                // Only the channel arrays and totals are reset here. zeitverlauf is replaced when
                // the slice-count line appears, so a file without that line keeps the previous
                // time course.
                vka_peak = new int[anzahl_kanaele];
                summe_peak_energie = 0;
                anzahl_peaks = 0;

                // Zeilenweise verarbeiten
                while (zeile != null)
                {
                    zeile = dateiinhalt.ReadLine();
                    if (zeile != null && zeile.StartsWith("Kanal "))
                    {
                        String[] kanalmessung = zeile.Split(" ".ToCharArray());
                        int energie = Convert.ToInt32(kanalmessung[1].Replace(":", ""));
                        long messungen = Convert.ToInt64(kanalmessung[2]);
                        int peaks = Convert.ToInt32(kanalmessung[5]);
                        vka[energie] = messungen;
                        vka_peak[energie] = peaks;
                        summe_peak_energie += energie * peaks;
                        anzahl_peaks += peaks;
                    }
                    if (zeile != null && zeile.StartsWith("Zeitverlauf Intervalle"))
                    {
                        // Reallocates the time-course array to the stored slice count, so the
                        // "Intervall" lines that follow index within it.
                        zeitverlauf_aufloesung = Convert.ToInt32(zeile.Replace("Zeitverlauf Intervalle: ", ""));
                        zeitverlauf = new int[zeitverlauf_aufloesung];

                        // --> Texteingabefeld für Zeitverlauf-Intervall aktualisieren
                        tb_ZeitverlaufAufloesung.Text = zeitverlauf_aufloesung.ToString();
                    }
                    if (zeile != null && zeile.StartsWith("Intervall "))
                    {
                        // Splits on ':' and ' ': "Intervall 3: 17 Ereignisse" gives Intervall, 3,
                        // an empty string, 17 and so on, so index 1 is the slice and index 3 the
                        // count.
                        String[] intervall = zeile.Split(": ".ToCharArray());
                        int intervall_nr = Convert.ToInt32(intervall[1]);
                        int intervall_wert = Convert.ToInt32(intervall[3]);
                        zeitverlauf[intervall_nr] = intervall_wert;
                    }
                }
            }
            catch { }
            finally { if (dateiinhalt != null) dateiinhalt.Dispose(); }

            // Anzeiger aktualisieren
            // The redraw goes through the dispatcher, so it runs after this handler returns and
            // sees the fully loaded arrays.
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), null);
            // Subtract and overlay become available once a file is loaded.
            subtrahiersymbol.Fill = System.Windows.Media.Brushes.Silver;
            subtrahiersymbol.IsEnabled = true;
            ueberlagerungssymbol.Fill = System.Windows.Media.Brushes.Silver;
            ueberlagerungssymbol.IsEnabled = true;

            // Überlagerung von Histogramm Ergebnissen deaktivieren
            ueberlagerung_anzeigen = false;

        }


        /// <summary>
        /// Subtraktion einer vorhanden VKA-Messdatei von gerade erfasster Messung
        /// </summary>
        private static void messung_aus_datei_subtrahieren(Object sender, RoutedEventArgs e)
        {
            // wurde noch gar keine Messung erfasst, funktioniert die Einlesung nicht
            if (anzahl_peaks < 1)
            {
                // Subtraction works on relative peak frequencies, so without any peaks the handler
                // does nothing.
                return;
            }

            // darf die aktuell laufende Messung nicht überschreiben
            if (fortsetzen == true)
            {
                return;
            }

            String messdatei = "";
            OpenFileDialog fileopendialog = new Microsoft.Win32.OpenFileDialog();
            fileopendialog.Title = "Zu subtrahierende VKA-Messdatei öffnen";
            fileopendialog.Filter = "VKA-Messdatei (*.txt)|*.txt";
            fileopendialog.DefaultExt = "txt";
            fileopendialog.Multiselect = false;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = fileopendialog.ShowDialog();
            if (result == true)
            {
                messdatei = fileopendialog.FileName;
            }
            else
            {
                return;
            }
            // The suffix is added to the object name before the file is read, so it stays even if
            // reading fails.
            messobjekt += " (-)";
            
            // --> Texteingabefeld für Messobjektebene aktualisieren
            tb_messobjekt.Text = messobjekt;

            // Messdatei einlesen
            StreamReader dateiinhalt = new StreamReader(messdatei);
            try
            {
                // erste Zeile lesen
                String zeile = dateiinhalt.ReadLine();
                String[] laufzahl = zeile.Split(" --> ".ToCharArray());
                TimeSpan messzeitspanne = new System.TimeSpan();
                TimeSpan.TryParse(laufzahl[0], out messzeitspanne);
                // --> Messdauerinformationen der einzulesenden Messresultatdatei ignorieren
                // --> Anzahl gelesener Messwerte der einzulesenden Messresultatdatei einlesen
                long substrahieren_gelesen = Convert.ToInt64(laufzahl[5]);

                // Hilfsvariablen initialisieren
                long[] substrahieren_vka = new long[anzahl_kanaele];
                // These arrays receive the file to subtract, parsed with the same line rules as
                // the load handler.
                int[] substrahieren_vka_peak = new int[anzahl_kanaele];
                long substrahieren_summe_peak_energie = 0;
                int substrahieren_anzahl_peaks = 0;
                int[] substrahieren_zeitverlauf = new int[1];

                // Zeilenweise verarbeiten
                while (zeile != null)
                {
                    zeile = dateiinhalt.ReadLine();
                    if (zeile != null && zeile.StartsWith("Kanal "))
                    {
                        String[] kanalmessung = zeile.Split(" ".ToCharArray());
                        int energie = Convert.ToInt32(kanalmessung[1].Replace(":", ""));
                        long messungen = Convert.ToInt64(kanalmessung[2]);
                        int peaks = Convert.ToInt32(kanalmessung[5]);
                        substrahieren_vka[energie] = messungen;
                        substrahieren_vka_peak[energie] = peaks;
                        substrahieren_summe_peak_energie += energie * peaks;
                        substrahieren_anzahl_peaks += peaks;
                    }
                    if (zeile != null && zeile.StartsWith("Zeitverlauf Intervalle"))
                    {
                        int substrahieren_zeitverlauf_aufloesung = Convert.ToInt32(zeile.Replace("Zeitverlauf Intervalle: ", ""));
                        substrahieren_zeitverlauf = new int[substrahieren_zeitverlauf_aufloesung];
                    }
                    if (zeile != null && zeile.StartsWith("Intervall "))
                    {
                        String[] intervall = zeile.Split(": ".ToCharArray());
                        int intervall_nr = Convert.ToInt32(intervall[1]);
                        int intervall_wert = Convert.ToInt32(intervall[3]);
                        substrahieren_zeitverlauf[intervall_nr] = intervall_wert;
                    }
                }

                // alle Daten sind bereit --> Subtraktion der relativen Häufigkeiten
                int gesamtpeaksubtrahiert = anzahl_peaks;
                // For each channel, the file's relative peak frequency is taken away from the
                // run's, and the positive difference is scaled back to the run's peak count.
                // Example: 1 000 run peaks with 100 in a channel (0.10) and 0.04 in the file give
                // 0.06 × 1 000 = 60, which takes 40 off the total.
                for (int energie = 0; energie < anzahl_kanaele; energie++)
                {
                    double relativhaeufigkeitintern = (double)vka_peak[energie] / anzahl_peaks;
                    double relativhaeufigkeitextern = (double)substrahieren_vka_peak[energie] / substrahieren_anzahl_peaks;
                    if (relativhaeufigkeitextern < relativhaeufigkeitintern)
                    {
                        gesamtpeaksubtrahiert -= (vka_peak[energie] - Convert.ToInt32((relativhaeufigkeitintern - relativhaeufigkeitextern) * anzahl_peaks));
                        summe_peak_energie -= Convert.ToInt32((relativhaeufigkeitintern - relativhaeufigkeitextern) * anzahl_peaks) * energie;
                        vka_peak[energie] = Convert.ToInt32((relativhaeufigkeitintern - relativhaeufigkeitextern) * anzahl_peaks);
                    }
                    else
                    {
                        // When the file's share is at least the run's, the bin is emptied and all
                        // of its peaks come off the total.
                        gesamtpeaksubtrahiert -= (vka_peak[energie]);
                        summe_peak_energie -= (vka_peak[energie] * energie);
                        vka_peak[energie] = 0;
                    }
                }

                // energetische Minderung ohne Intervalle
                if (gesamtpeaksubtrahiert < 0) gesamtpeaksubtrahiert = 0;
                // Share of peaks that remain, used to shrink every time slice in proportion: 1 000
                // peaks reduced to 700 scales each slice by 0.7.
                double teilungsfaktor = (double)gesamtpeaksubtrahiert / anzahl_peaks;
                anzahl_peaks = gesamtpeaksubtrahiert;

                // Messungen reduzieren
                for (int energie = 0; energie < anzahl_kanaele; energie++)
                {
                    // Samples are reduced the same way, against each run's own read count.
                    double relativhaeufigkeitintern = (double)vka[energie] / gelesen;
                    double relativhaeufigkeitextern = (double)substrahieren_vka[energie] / substrahieren_gelesen;
                    if (relativhaeufigkeitextern < relativhaeufigkeitintern)
                    {
                        vka[energie] = Convert.ToInt64((relativhaeufigkeitintern - relativhaeufigkeitextern) * gelesen);
                    }
                    else
                    {
                        vka[energie] = 0;
                    }
                }

                // Messbasis reduzieren
                int max = 0;
                long max2 = 0;
                // The energy sum and the read count are rebuilt from the new bins; gelesen becomes
                // the total of the remaining samples.
                summe_peak_energie = 0;
                gelesen = 0;
                for (int energie = 0; energie < anzahl_kanaele; energie++)
                {
                    summe_peak_energie += vka_peak[energie] * energie;
                    if (vka[energie] > max2) max2 = vka[energie];
                    if (vka_peak[energie] > max) max = vka_peak[energie];
                    gelesen += vka[energie];
                }

                // Zeitverlauf reduzieren
                for (int i = 0; i < zeitverlauf_aufloesung; i++)
                {
                    zeitverlauf[i] = Convert.ToInt32(zeitverlauf[i] * teilungsfaktor);
                }
            }
            catch { }
            finally { if (dateiinhalt != null) dateiinhalt.Dispose(); }

            // Anzeiger aktualisieren
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), null);    
        }


        /// <summary>
        /// Überlagerung einer vorhanden VKA-Messdatei zum Thema gerade erfasster Messung
        /// </summary>
        private static void messung_aus_datei_ueberlagern(Object sender, RoutedEventArgs e)
        {
            // darf die aktuell laufende Messung nicht überschreiben
            if (fortsetzen == true)
            {
                return;
            }

            String messdatei = "";
            OpenFileDialog fileopendialog = new Microsoft.Win32.OpenFileDialog();
            fileopendialog.Title = "Vorhandene VKA-Messdatei zum Überlagern öffnen";
            fileopendialog.Filter = "VKA-Messdatei (*.txt)|*.txt";
            fileopendialog.DefaultExt = "txt";
            fileopendialog.Multiselect = false;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = fileopendialog.ShowDialog();
            if (result == true)
            {
                messdatei = fileopendialog.FileName;
            }
            else
            {
                return;
            }
            // Overlay: only the peak count per channel is read, into ueberlagerungs_peak. The flag
            // makes every redraw add these as translucent green bars until a new run or a load
            // clears it.
            messobjekt += " (+)";
            
            // --> Texteingabefeld für Messobjektebene aktualisieren
            tb_messobjekt.Text = messobjekt;
            ueberlagerung_anzeigen = true;

            // Messdatei einlesen
            fortsetzen = false;
            StreamReader dateiinhalt = new StreamReader(messdatei);
            try
            {
                // erste Zeile lesen
                String zeile = dateiinhalt.ReadLine();
                String[] laufzahl = zeile.Split(" --> ".ToCharArray());
                TimeSpan messzeitspanne = new System.TimeSpan();
                TimeSpan.TryParse(laufzahl[0], out messzeitspanne);
                // --> Messdauer einlesen
                int zu_ueberlagernde_messdauer_in_sekunden = Convert.ToInt32(messzeitspanne.TotalSeconds);
                // --> Summe zu überlagernder Messungen einlesen
                long ueberlagerung_gelesen = Convert.ToInt64(laufzahl[5]);

                // Hilfsvariablen initialisieren
                ueberlagerungs_peak = new int[anzahl_kanaele];
                int ueberlagerung_anzahl_peaks = 0;
                int ueberlagerung_summe_peak_energie = 0;

                // Zeilenweise verarbeiten
                while (zeile != null)
                {
                    zeile = dateiinhalt.ReadLine();
                    // Channel lines follow the same index rules as the load handler. The array is
                    // new for each overlay, so channels missing from the file show no bar.
                    if (zeile != null && zeile.StartsWith("Kanal "))
                    {
                        String[] kanalmessung = zeile.Split(" ".ToCharArray());
                        int energie = Convert.ToInt32(kanalmessung[1].Replace(":", ""));
                        long messungen = Convert.ToInt64(kanalmessung[2]);
                        int peaks = Convert.ToInt32(kanalmessung[5]);
                        ueberlagerungs_peak[energie] = peaks;
                        ueberlagerung_summe_peak_energie += energie * peaks;
                        ueberlagerung_anzahl_peaks += peaks;
                    }
                }
            }
            catch { }
            finally { if (dateiinhalt != null) dateiinhalt.Dispose(); }

            // Anzeiger aktualisieren
            Fenster.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new FunktionsDelegatMitObjekten(messwerte_darstellen), null);
            subtrahiersymbol.Fill = System.Windows.Media.Brushes.Silver;
            subtrahiersymbol.IsEnabled = true;
            ueberlagerungssymbol.Fill = System.Windows.Media.Brushes.Silver;
            ueberlagerungssymbol.IsEnabled = true;
        }


        /// <summary>
        /// Fenster als PNG-Bild exportieren (Rechtsklick auf das Logo)
        /// </summary>
        private static void fenster_rendern(Object sender, RoutedEventArgs e)
        {
            String speicherdatei = "";
            SaveFileDialog filesavedialog = new Microsoft.Win32.SaveFileDialog();
            filesavedialog.Title = "Fensterinhalt als Bild speichern";
            filesavedialog.Filter = "PNG-Bilddatei (*.png)|*.png";
            filesavedialog.DefaultExt = "png";
            filesavedialog.AddExtension = true;
            filesavedialog.ValidateNames = true;
            filesavedialog.OverwritePrompt = true;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = filesavedialog.ShowDialog();
            if (result == true)
            {
                speicherdatei = filesavedialog.FileName;
            }
            else
            {
                return;
            }

            // The bitmap matches the window's rendered size in device-independent units at 96 dpi,
            // so its pixel count equals the layout size, whatever the display scaling.
            int width = (int)Fenster.RenderSize.Width;
            int height = (int)Fenster.RenderSize.Height;

            // Render nach Image
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            renderTargetBitmap.Render(Fenster);

            // nach PNG speichern
            PngBitmapEncoder pngImage = new PngBitmapEncoder();
            pngImage.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            try
            {
                // Errors while writing the file after the dialog are caught and produce no
                // message.
                using (Stream fileStream = File.Create(speicherdatei))
                {
                    pngImage.Save(fileStream);
                }
            }
            catch { }
        }


        /// <summary>
        /// Zustand des Histogrammpanels als PNG-Bild speichern
        /// </summary>
        private static void histogramm_rendern(Object sender, RoutedEventArgs e)
        {
            String speicherdatei = "";
            SaveFileDialog filesavedialog = new Microsoft.Win32.SaveFileDialog();
            filesavedialog.Title = "Histogramm als Bild speichern";
            filesavedialog.Filter = "PNG-Bilddatei (*.png)|*.png";
            filesavedialog.DefaultExt = "png";
            filesavedialog.AddExtension = true;
            filesavedialog.ValidateNames = true;
            filesavedialog.OverwritePrompt = true;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = filesavedialog.ShowDialog();
            if (result == true)
            {
                speicherdatei = filesavedialog.FileName;
            }
            else
            {
                return;
            }
            int width = (int)spHistogramm.RenderSize.Width;
            // The bitmap is 10% taller than the panel: the top band holds a caption and the panel
            // is drawn beneath it. Example: a 300 px panel gives a 330 px image with the caption
            // in the top 30 px.
            int height = (int)(spHistogramm.RenderSize.Height*1.1);

            // Render nach Image
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // A white rectangle is rendered first, so the caption band and any transparent parts
            // come out white in the PNG.
            Rectangle backgroundRectangle = new Rectangle();
            backgroundRectangle.Width = width;
            backgroundRectangle.Height = height;
            backgroundRectangle.Fill = System.Windows.Media.Brushes.White;
            backgroundRectangle.Arrange(new Rect(0, 0, backgroundRectangle.Width, backgroundRectangle.Height));
            renderTargetBitmap.Render(backgroundRectangle);

            // --> Info-Label direkt auf das Histogram rendern
            System.Windows.Media.Brush alter_hintergrund = tb_messobjekt.Background;
            String alter_text = tb_messobjekt.Text;
            double alte_breite = tb_messobjekt.Width;
            // After a run, the caption adds activity in Bq, mean energy and the dose label's text
            // to the object name, and the box is widened to 800 to fit them.
            if (fortsetzen == false)
            {
                tb_messobjekt.Width = 800;
                tb_messobjekt.Text = alter_text + "     Aktivität " + (anzahl_peaks / messdauer_in_sekunden).ToString("0.00", CultureInfo.CreateSpecificCulture("de-DE")) + " Bq     ᴓ Energie " + ((double)summe_peak_energie / anzahl_peaks).ToString("0.00", CultureInfo.CreateSpecificCulture("de-DE")) + "      Dosisleistung " + (String)lDosis.Content;
            }
            // The live text box is restyled, laid out at the bitmap origin and rendered, then its
            // background, text and width are put back. The foreground is reset to WhiteSmoke, and
            // the next layout pass returns the box to its grid cell.
            tb_messobjekt.Background = System.Windows.Media.Brushes.White;
            tb_messobjekt.Foreground = System.Windows.Media.Brushes.Black;
            tb_messobjekt.Measure(new Size(tb_messobjekt.Width, tb_messobjekt.Height * 1.8));
            tb_messobjekt.Arrange(new Rect(0, 0, tb_messobjekt.Width, tb_messobjekt.Height * 1.6));
            renderTargetBitmap.Render(tb_messobjekt);
            tb_messobjekt.Background = alter_hintergrund;
            tb_messobjekt.Foreground = Brushes.WhiteSmoke;
            tb_messobjekt.Text = alter_text;
            tb_messobjekt.Width = alte_breite;

            // Histogrammpanel den renderTargetBitmap hinzufügen
            spHistogramm.Width = width;
            spHistogramm.Height = height / 1.1;
            spHistogramm.Measure(new Size(width, (height / 1.1)));
            spHistogramm.Arrange(new Rect(0, height - (height / 1.1), width, height / 1.1));
            renderTargetBitmap.Render(spHistogramm);
            spHistogramm.Width = double.NaN;
            spHistogramm.Height = double.NaN;         
            
            // nach PNG speichern
            PngBitmapEncoder pngImage = new PngBitmapEncoder();
            pngImage.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            try
            {
                using (Stream fileStream = File.Create(speicherdatei))
                {
                    pngImage.Save(fileStream);
                }
            }
            catch { }
        }


        /// <summary>
        /// Zustand des Panels Zeitverlauf als PNG-Bild speichern
        /// </summary>
        private static void zeitverlauf_rendern(Object sender, RoutedEventArgs e)
        {
            String speicherdatei = "";
            SaveFileDialog filesavedialog = new Microsoft.Win32.SaveFileDialog();
            filesavedialog.Title = "Zeitverlaufsdiagramm als Bild speichern";
            filesavedialog.Filter = "PNG-Bilddatei (*.png)|*.png";
            filesavedialog.DefaultExt = "png";
            filesavedialog.AddExtension = true;
            filesavedialog.ValidateNames = true;
            filesavedialog.OverwritePrompt = true;
            
            // Datename + Pfad übergeben
            Nullable<bool> result = filesavedialog.ShowDialog();
            if (result == true)
            {
                speicherdatei = filesavedialog.FileName;
            }
            else
            {
                return;
            }
            int width = (int)spZeitverlauf.RenderSize.Width;
            // Same procedure as the histogram export, with a bitmap 20% taller than the panel for
            // the caption.
            int height = (int)(spZeitverlauf.RenderSize.Height * 1.2);

            // Render nach Image
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            Rectangle backgroundRectangle = new Rectangle();
            backgroundRectangle.Width = width;
            backgroundRectangle.Height = height;
            backgroundRectangle.Fill = System.Windows.Media.Brushes.White;
            backgroundRectangle.Arrange(new Rect(0, 0, backgroundRectangle.Width, backgroundRectangle.Height));
            renderTargetBitmap.Render(backgroundRectangle);

            // --> Info-Label direkt auf das Zeit-Verlaufs-Panel rendern
            System.Windows.Media.Brush alter_hintergrund = tb_messobjekt.Background;
            String alter_text = tb_messobjekt.Text;
            double alte_breite = tb_messobjekt.Width;
            if (fortsetzen == false)
            {
                tb_messobjekt.Width = 800;
                tb_messobjekt.Text = alter_text + "     Aktivität " + (anzahl_peaks / messdauer_in_sekunden).ToString("0.00", CultureInfo.CreateSpecificCulture("de-DE")) + " Bq     ᴓ Energie " + ((double)summe_peak_energie / anzahl_peaks).ToString("0.00", CultureInfo.CreateSpecificCulture("de-DE")) + "      Dosisleistung " + (String)lDosis.Content;
            }
            tb_messobjekt.Background = System.Windows.Media.Brushes.White;
            tb_messobjekt.Foreground = System.Windows.Media.Brushes.Black;
            tb_messobjekt.Measure(new Size(tb_messobjekt.Width, tb_messobjekt.Height * 1.8));
            tb_messobjekt.Arrange(new Rect(0, 0, tb_messobjekt.Width, tb_messobjekt.Height * 1.6));
            renderTargetBitmap.Render(tb_messobjekt);
            tb_messobjekt.Background = alter_hintergrund;
            tb_messobjekt.Foreground = Brushes.WhiteSmoke;
            tb_messobjekt.Text = alter_text;
            tb_messobjekt.Width = alte_breite;

            // Panel den renderTargetBitmap hinzufügen
            spZeitverlauf.Width = width;
            spZeitverlauf.Height = height / 1.2;
            spZeitverlauf.Measure(new Size(width, (height / 1.2)));
            spZeitverlauf.Arrange(new Rect(0, height - (height / 1.2), width, height / 1.2));
            renderTargetBitmap.Render(spZeitverlauf);
            spZeitverlauf.Width = double.NaN;
            spZeitverlauf.Height = double.NaN;

            // nach PNG speichern
            PngBitmapEncoder pngImage = new PngBitmapEncoder();
            pngImage.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            try
            {
                using (Stream fileStream = File.Create(speicherdatei))
                {
                    pngImage.Save(fileStream);
                }
            }
            catch { }
        }



        /// <summary>
        /// Errechnet die ungefähre Aktivität je nach Messvariante
        /// </summary>
        private static String geschaetzte_aktivitaet(double becquerel_sensor)
        {
            // Turns the per-second rate at the detector into an estimate for the selected variant.
            // The text starts with "≈" and becomes the second line of the dose label.
            String aktivitaet = "  ≈ ";
            double sensoreffektivitaet = 4000000.0;
            double zeitkonstante = 10.0/60.0;
            if (messvariante.StartsWith("Radon"))
            {
                double freigelegtes_activity_plate = 0.0629;
                // Radon: rate / (4 000 000 × 1/6) × 0.0629 × 10^9. One counted peak per second
                // gives about 94 Bq/m³.
                aktivitaet += (((becquerel_sensor / (sensoreffektivitaet * zeitkonstante)) * freigelegtes_activity_plate) * 1000 * 1000 * 1000).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Bq/m³ Rn-22x";
            }
            else if (messvariante.StartsWith("Aerosol"))
            {
                // Aerosol: the same formula without the plate factor, so one peak per second gives
                // 1 500 Bq/m³.
                aktivitaet += ((becquerel_sensor / (sensoreffektivitaet * zeitkonstante)) * 1000 * 1000 * 1000).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Bq/m³";
            }
            else
            {
                // Object: the detector area is compared with a sphere of radius distance + 0.7 mm.
                // At 10 mm the sphere is 4π × 10.7² ≈ 1 438.7 mm², and the detector covers 7 / 1
                // 438.7 of it, so one peak per second gives about 206 Bq.
                double abstand_in_mm = sensordistanz + 0.7;
                double halbkugeloberflaeche_in_mm_2 = 4.0 * Math.PI * (abstand_in_mm * abstand_in_mm); 
                double geometriekorrektiv = detektorflaeche_mm2 / halbkugeloberflaeche_in_mm_2;
                aktivitaet += (becquerel_sensor / geometriekorrektiv).ToString("0", CultureInfo.CreateSpecificCulture("de-DE")) + " Bq";
            }
            return aktivitaet;
        }


        /// <summary>
        /// Radiometrische Vektor bestimmen
        /// </summary>
        private static List<double> radiometrischer_vektor()
        {
            // Builds the 258-entry vector of the current data in the layout of the stored
            // references: 256 peak fractions, peaks per second over the set duration, and the mean
            // peak channel. With no peaks the fractions become NaN.
            List<double> vektor = new List<double>(258);
            for (int i = 0; i < anzahl_kanaele; i++)
            {
                double element = (double)vka_peak[i] / anzahl_peaks;
                vektor.Add(element);
            }
            vektor.Add(anzahl_peaks / messdauer_in_sekunden);
            vektor.Add((double)summe_peak_energie / anzahl_peaks);
            return vektor;
        }

        /// <summary>
        /// Kosinusähnlichkeit bestimmen
        /// </summary>
        private static double kosinus_aehnlichkeit(List<double> vektor1, List<double> vektor2)
        {
            // Uses only the length of the shorter vector and returns dot / (|v1| × |v2|). With
            // non-negative entries the result lies between 0 and 1, and an all-zero vector gives
            // NaN. The last two entries keep their own units, unlike the fractions, which sum to
            // 1.
            int u = 0;
            if (vektor2.Count < vektor1.Count)
            {
                u = vektor2.Count;
            }
            else
            {
                u = vektor1.Count;
            }
            double a = 0;
            double b = 0;
            double c = 0;
            for (int i = 0; i < u; i++)
            {
                a = a + (vektor1[i] * vektor2[i]);
                b = b + Math.Pow(vektor1[i], 2);
                c = c + Math.Pow(vektor2[i], 2);
            }
            return a / (Math.Sqrt(b) * Math.Sqrt(c));
        }

        
        /// <summary>
        /// Strahlungsquelle identifizieren
        /// </summary>
        private static void strahlungsquelle_identifizieren(Object sender, RoutedEventArgs e)
        {
            // das Spektrum der gemessenen radiometrischer Vektor auslesen
            List<double> gemessener_vektor = radiometrischer_vektor();

            // Hashtabelle für die Möglichkeiten
            Hashtable tabelle = new Hashtable(referenzspektrum.Count);
            // One similarity score per reference name, keyed by the same names as the reference
            // table, so the Add calls cannot meet a duplicate.
            foreach (String referenzobjekt in referenzspektrum.Keys)
            {
                // das Spektrum der Referenzspektren auslesen
                List<double> vektor = (List<double>)referenzspektrum[referenzobjekt];

                // errechnung der Kosinusähnlichkeit
                tabelle.Add(referenzobjekt, kosinus_aehnlichkeit(gemessener_vektor, vektor));
            }

            // den größten Wert als beste Übereinstimmung ermitteln
            double matchmax = 0;
            // Strict > with a start value of 0 means a NaN or zero score is never picked. If
            // nothing wins, the name stays empty, and removing the empty key changes nothing.
            String matchnamemax = "";
            foreach (String referenzobjekt in tabelle.Keys)
            {
                if ((double)tabelle[referenzobjekt] > matchmax)
                {
                    matchmax = (double)tabelle[referenzobjekt];
                    matchnamemax = referenzobjekt;
                }
            }
            tabelle.Remove(matchnamemax);

            // den zweitgrößten Wert als zweitbeste Übereinstimmung ermitteln
            double matchmax2 = 0;
            // A second pass over the remaining scores gives the runner-up. With only one reference
            // it stays 0 with an empty name.
            String matchnamemax2 = "";
            foreach (String referenzobjekt in tabelle.Keys)
            {
                if ((double)tabelle[referenzobjekt] > matchmax2)
                {
                    matchmax2 = (double)tabelle[referenzobjekt];
                    matchnamemax2 = referenzobjekt;
                }
            }

            // Anzeige aktualisieren
            lStrahlungsquelle.Content = (matchmax * 100).ToString("0.000", CultureInfo.CreateSpecificCulture("de-DE")) + "%   " + matchnamemax + "\r\n" + (matchmax2 * 100).ToString("0.000", CultureInfo.CreateSpecificCulture("de-DE")) + "%   " + matchnamemax2;
            // Shows both matches as percentages with three decimals in German format, for example
            // 0.98765 → 98,765. It also undoes the hover dimming and the blur so the result
            // appears in full.
            spStrahlungsquelle.Visibility = Visibility.Visible;
            lStrahlungsquelle.Opacity = 1.0;
            lSQIdent1.Effect = null;
            // Passing null removes tda3 and restores the panel's base margin.
            spStrahlungsquelle.BeginAnimation(StackPanel.MarginProperty, null);
        }


        /// <summary>
        /// Statische Variablen
        /// </summary>
        private static String messobjekt;
        /// <summary>
        /// Set duration in seconds. It is a double, so the divisions by it below are
        /// floating-point.
        /// </summary>
        private static double messdauer_in_sekunden;
        /// <summary>
        /// Variant text; only its prefixes Messo, Radon and Aerosol are tested.
        /// </summary>
        private static String messvariante = "Messobjekt";
        private static double sensordistanz = 10.0;
        /// <summary>
        /// Discriminator threshold in raw sample units; after the checks at run start it lies in
        /// 0..254.
        /// </summary>
        private static ushort thr_hoch = 2;
        private static String ausfuehrungsmodus;
        /// <summary>
        /// Every channel array and the channel loops of the spectrum vectors are sized from this value.
        /// </summary>
        private static int anzahl_kanaele = 256;
        /// <summary>
        /// Samples per channel. The array is replaced, not cleared, at each run or load, so all
        /// code reaches it through the field.
        /// </summary>
        private static long[] vka = new long[anzahl_kanaele];
        /// <summary>
        /// Counted peaks per channel, with the same replacement rule.
        /// </summary>
        private static int[] vka_peak = new int[anzahl_kanaele];
        /// <summary>
        /// Time-course slice count. Main can raise it for long runs, and the entry field and the
        /// file loader can change it.
        /// </summary>
        private static int zeitverlauf_aufloesung = 50;
        private static int[] zeitverlauf = new int[zeitverlauf_aufloesung];
        /// <summary>
        /// High-energy threshold, compared with the peak's raw value.
        /// </summary>
        private static ushort thr_achtung = 40;
        /// <summary>
        /// Base I/O address found in Main; 0 means no port was found.
        /// </summary>
        private static int dataRegister;
        private static Window Fenster;
        /// <summary>
        /// Samples read in the run, or the total left after a subtraction.
        /// </summary>
        private static long gelesen;
        private static DateTime startzeit;
        private static DateTime endzeit;
        /// <summary>
        /// Run flag. The worker sets it true at start; an abort, the end-of-run test or the load
        /// and overlay handlers set it false. The file handlers refuse to act while it is true.
        /// </summary>
        private static bool fortsetzen;
        /// <summary>
        /// Result of the last asynchronous start; its wait handle is signalled when messung has
        /// returned.
        /// </summary>
        private static IAsyncResult laufende_messung;
        /// <summary>
        /// Edge state of the peak detector, reset at every run start.
        /// </summary>
        private static ushort letzter_wert;
        private static bool aufsteigende_flanke;
        private static bool absteigende_flanke;
        /// <summary>
        /// Counted peaks and the sum of their channels; mean peak channel = sum / count.
        /// </summary>
        private static int anzahl_peaks;
        private static int summe_peak_energie;
        /// <summary>
        /// Inclusive channel range shown in the histogram.
        /// </summary>
        private static int h_erster_kanal = 5;
        private static int h_letzter_kanal = 100;
        /// <summary>
        /// Starting text of the manual scale fields.
        /// </summary>
        private static int h_skalierung = 1000;
        private static int z_skalierung = 200;
        /// <summary>
        /// Peak counts of the overlaid file, drawn only while ueberlagerung_anzeigen is true.
        /// </summary>
        private static int[] ueberlagerungs_peak = new int[anzahl_kanaele];
        private static bool ueberlagerung_anzeigen = false;
        private static bool histogramm_skala_logarithmisch = false;
        /// <summary>
        /// Raw bits from peak gaps, and the bits left after the von Neumann step. Both are written
        /// to the result file and counted on screen.
        /// </summary>
        private static String roh_bitsequenz = "";
        private static String otp_bitsequenz = "";
        private static StackPanel spStrahlungsquelle;
        private static Label lSQIdent1;
        private static Label lStrahlungsquelle;
        /// <summary>
        /// Detector area used in the object activity estimate.
        /// </summary>
        private static double detektorflaeche_mm2 = 7.0;
        /// <summary>
        /// Maps a reference name to its 258-entry List&lt;double&gt;; filled once in Main.
        /// </summary>
        private static Hashtable referenzspektrum = new Hashtable();
        private static DispatcherTimer t_autonome_messung;
        private static Assembly _assembly;
        private static Stream _iconStream_sincrdstool;
        private static Stream _imageStream_btn_back1;
        private static Stream _imageStream_vkalogo;


        /// <summary>
        /// Definition der Funktionsdelegaten
        /// </summary>
        private delegate void FunktionsDelegat(String[] args);
        /// <summary>
        /// Matches messwerte_darstellen and messung_beendet, so both can be queued through
        /// Dispatcher.BeginInvoke with an argument array.
        /// </summary>
        private delegate void FunktionsDelegatMitObjekten(Object[] objekte);
        /// <summary>
        /// Used for messung and the two animation methods.
        /// </summary>
        private delegate void FunktionsDelegatOhneArgumente();


        /// <summary>
        /// Variablen der Oberfläche definieren
        /// </summary>
        private static ImageBrush ib_btn_back1;
        /// <summary>
        /// lgb1 and lgb2 are semi-transparent, so the window colour shows through the bars and side
        /// panels. Their gradient stops are added in Main.
        /// </summary>
        private static LinearGradientBrush lgb1 = new LinearGradientBrush() { Opacity = 0.6};
        private static LinearGradientBrush lgb2 = new LinearGradientBrush() { Opacity = 0.6};
        private static LinearGradientBrush lgb3 = new LinearGradientBrush() { Opacity = 0.99};
        private static DrawingVisual dvHistogramm;
        private static Image iHistogramm;
        private static ImageBrush ibHistogramm;
        private static StackPanel spHistogramm;
        private static DrawingVisual dvVerlauf;
        private static Image iVerlauf;
        private static ImageBrush ibVerlauf;
        private static StackPanel spZeitverlauf;
        private static DrawingVisual dvSkala1;
        private static Image iSkala1;
        private static ImageBrush ibSkala1;
        private static StackPanel spSkala1;
        private static DrawingVisual dvSkala2;
        private static Image iSkala2;
        private static ImageBrush ibSkala2;
        private static StackPanel spSkala2;
        private static ScaleTransform tScale1;
        /// <summary>
        /// Pulse: scale 1.1 down to 0 in 0.8 s. The default FillBehavior holds 0 afterwards, which
        /// keeps the symbol hidden between peaks.
        /// </summary>
        private static DoubleAnimation da1 = new DoubleAnimation(1.1, 0, new Duration(TimeSpan.FromMilliseconds(800)));
        private static Path ladesymbol;
        private static Path subtrahiersymbol;
        private static Path ueberlagerungssymbol;
        private static Path achtung;
        /// <summary>
        /// Warning fade from full opacity to 0 over 8 s.
        /// </summary>
        private static DoubleAnimation da2 = new DoubleAnimation(1.0, 0, new Duration(TimeSpan.FromMilliseconds(8000)));
        /// <summary>
        /// Over 3 s, animates the result panel's margin to a top of 800 and a right of 80, moving
        /// the panel down and to the left, out of view.
        /// </summary>
        private static ThicknessAnimation tda3 = new ThicknessAnimation(new Thickness(0, 0, 0, 0), new Thickness(0, 800, 80, 0), new Duration(TimeSpan.FromSeconds(3)));
        private static Label lmessobjekt;
        private static Label ldistanz;
        private static TextBox tb_messobjekt;
        private static TextBox tb_distanz;
        private static TextBox tb_messdauer;
        private static TextBox tb_VonKanal;
        private static TextBox tb_BisKanal;
        private static TextBox tb_Diskriminatorschwelle;
        private static TextBox tb_ZeitverlaufAufloesung;
        private static TextBox tb_Hochenergieschwelle;
        private static TextBox tb_h_skalierung;
        private static TextBox tb_z_skalierung;
        private static TextBox tb_rohbits;
        private static TextBox tb_otpbits;
        private static Label lDosis;
        private static CheckBox cb_h_logarithmische_skala;
        private static RadioButton rb_h_skalierung_auto;
        private static RadioButton rb_h_skalierung_manuell;
        private static RadioButton rb_z_skalierung_auto;
        private static RadioButton rb_z_skalierung_manuell;
        private static Button btn_start;
        private static Button btn_abbrechen;
        /// <summary>
        /// Program name and version, shown in the window title.
        /// </summary>
        private static String programm = "VKA-Messung";
        private static String programmversion = "1.01";
        private static String copyright = "Copyright Ⓒ 2011-2013, Autor: Jan Beispiel";  
    
        
        /// <summary>
        /// Farbkonvertierung bei Bindung von Ressourcen
        /// </summary>
        [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
        public class BoolescherFarbKonverter : IValueConverter
        {
            /// <summary>
            /// Used one-way: checked (automatic) gives grey and unchecked gives WhiteSmoke. value
            /// is cast straight to bool, so the binding source must supply a bool.
            /// </summary>
            public object Convert(object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
            {
                bool boolvalue = (bool)value;
                if (boolvalue == true)
                {
                    return Brushes.Gray;
                }
                else
                {
                    return Brushes.WhiteSmoke;
                }
            }
            /// <summary>
            /// Maps back by comparing references with the shared grey brush; any other brush, even
            /// another grey one, returns false.
            /// </summary>
            public object ConvertBack(object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
            {
                SolidColorBrush farbebrush = (SolidColorBrush)value;
                if (farbebrush == Brushes.Gray)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// PP-Port ansteuerung
        /// </summary>
        [DllImport("inpout32.dll", EntryPoint = "Out32")]
        public static extern void Output(ushort adr, ushort value);
        /// <summary>
        /// Out32 writes a value to an I/O port address and Inp32 reads one. Main uses Output to
        /// prepare the port, and messung calls Input once per sample on the data register.
        /// </summary>
        [DllImport("inpout32.dll", EntryPoint = "Inp32")]
        public static extern UInt16 Input(UInt16 adr);
        /// <summary>
        /// 32-bit port write and read entry points of the same native library.
        /// </summary>
        [DllImport("inpout32.dll", EntryPoint = "DlPortWritePortUlong")]
        public static extern void DlPortWritePortUlong(ulong adr, ulong value);
        [DllImport("inpout32.dll", EntryPoint = "DlPortReadPortUlong")]
        public static extern ulong DlPortReadPortUlong(ulong adr);
    }
}
