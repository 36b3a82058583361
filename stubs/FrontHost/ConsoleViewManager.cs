// Stand-in for the terminal's dialogs (Resto.Front.Api.UI.IViewManager): each question is printed
// and answered by a typed line; popups and printed slips are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class ConsoleViewManager : IViewManager, IReceiptPrinter
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ConsoleViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        /// <summary>The next typed line, trimmed; null when the input has ended.</summary>
        public string ReadLine()
        {
            output.Write("> ");
            var line = input.ReadLine()?.Trim();
            output.WriteLine(line);
            return line;
        }

        public int ShowChooserPopup(string title, List<string> items)
        {
            output.WriteLine(title);
            for (var i = 0; i < items.Count; i++)
                output.WriteLine($"  {i + 1}. {items[i]}");
            output.WriteLine("  (номер; пусто - отмена)");
            return int.TryParse(ReadLine(), out var n) && n >= 1 && n <= items.Count ? n - 1 : -1;
        }

        public string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, string placeholder, string hint)
        {
            output.WriteLine(caption);
            return ReadLine() ?? string.Empty;
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            output.WriteLine($"[{title}] {message}");
            if (settings.NumericInputMode == NumericInputMode.Decimal)
            {
                output.WriteLine($"  (сумма от {settings.MinDecimalValue} до {settings.MaxDecimalValue}; пусто - отмена)");
                return decimal.TryParse(ReadLine()?.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var sum)
                    ? new DecimalInputDialogResult { Decimal = sum } : null;
            }

            output.WriteLine("  (номер карты, card:<дорожка 2> - карта в ридере, barcode:<код> - штрихкод; пусто - отмена)");
            var line = ReadLine();
            if (string.IsNullOrEmpty(line))
                return null;
            if (line.StartsWith("card:") && settings.EnableCardSlider)
                return new CardInputDialogResult { Track2 = line.Substring(5), FullCardTrack = line.Substring(5) };
            if (line.StartsWith("barcode:") && settings.EnableBarcode)
                return new BarcodeInputDialogResult { Barcode = line.Substring(8) };
            return long.TryParse(line, out var number) && !line.StartsWith("0") ? new NumberInputDialogResult { Number = number } : new StringInputDialogResult { Result = line };
        }

        public IInputDialogResult ShowInputDialog(string message, InputDialogTypes type)
        {
            output.WriteLine(message + " (пусто - отмена)");
            return long.TryParse(ReadLine(), out var number) ? new NumberInputDialogResult { Number = number } : null;
        }

        public void ShowOkPopup(string title, string message, string buttonText = null) => output.WriteLine($"[{title}] {message}");

        public void ShowErrorPopup(string message, string buttonText) => output.WriteLine("[Ошибка] " + message);

        public bool ShowYesNoPopup(string title, string message)
        {
            output.WriteLine($"[{title}] {message} (y/n)");
            return ReadLine()?.ToLowerInvariant() is "y" or "д" or "yes" or "да";
        }

        public void Print(ReceiptSlip slip)
        {
            output.WriteLine("----- печать -----");
            foreach (var text in slip.Doc.DescendantNodes().OfType<XText>())
                output.WriteLine(text.Value);
            output.WriteLine("------------------");
        }
    }
}
