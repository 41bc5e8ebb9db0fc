/*
 * Tests that PrintJob.Parse turns the page's print request into WebView2 print settings and
 * refuses malformed requests with ArgumentException. Paper size, printer name, zero margins,
 * background printing and duplex mode are checked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TaltaTra.Tests
{
    public class PrintTests
    {
        private static Dictionary<string, object> Request(string mode, string edge)
        {
            // Paper size is given in millimetres: 101.6 x 50.8 mm.
            return new Dictionary<string, object> { { "paperWidth", 101.6 }, { "paperHeight", 50.8 }, { "printMode", mode }, { "duplexEdge", edge }, { "printerName", "PDF" } };
        }

        [Fact]
        public void PrintRequestOfThePageBecomesPrinterSettings()
        {
            // Created with GetUninitializedObject, without running a constructor, so no browser
            // environment is started for the test.
            var environment = (CoreWebView2Environment)FormatterServices.GetUninitializedObject(typeof(CoreWebView2Environment));
            CoreWebView2PrintSettings duplex = PrintJob.Parse(Request("duplex", "short")).Settings(environment);
            // 101.6 mm / 25.4 = 4.0 inches and 50.8 mm / 25.4 = 2.0 inches.
            Assert.Equal(4.0, duplex.PageWidth, 6);
            Assert.Equal(2.0, duplex.PageHeight, 6);
            Assert.Equal("PDF", duplex.PrinterName);
            Assert.Equal(0, duplex.MarginLeft);
            Assert.True(duplex.ShouldPrintBackgrounds);
            Assert.Equal(CoreWebView2PrintDuplex.TwoSidedShortEdge, duplex.Duplex);
            Assert.Equal(CoreWebView2PrintDuplex.TwoSidedLongEdge, PrintJob.Parse(Request("duplex", "long")).Settings(environment).Duplex);
            // Only the duplex mode prints two-sided; front, back and fold stay one-sided whatever
            // edge is given.
            foreach (string mode in new[] { "front", "back", "fold" })
                Assert.Equal(CoreWebView2PrintDuplex.OneSided, PrintJob.Parse(Request(mode, "long")).Settings(environment).Duplex);
        }

        [Fact]
        public void InvalidPrintRequestsAreRefused()
        {
            Assert.Throws<ArgumentException>(() => PrintJob.Parse(null));
            Assert.Throws<ArgumentException>(() => PrintJob.Parse(Request("both", "long")));
            Assert.Throws<ArgumentException>(() => PrintJob.Parse(Request("fold", "top")));
            // 29.9 and 2000.1 are refused as widths, and so are a string and null.
            foreach (object width in new object[] { 29.9, 2000.1, "100", null })
            {
                var request = Request("front", "long");
                request["paperWidth"] = width;
                Assert.Throws<ArgumentException>(() => PrintJob.Parse(request));
            }
            var noPrinter = Request("front", "long");
            noPrinter.Remove("printerName");
            Assert.Throws<ArgumentException>(() => PrintJob.Parse(noPrinter));
        }
    }
}
