/*
 * Downloads an exchange-rate XML feed and turns it into CurrencyRate objects, choosing the parser
 * by a substring of the address. A failed download yields null, and an address that matches none
 * of the substrings throws ArgumentException. Each parser reads currency codes and rates from its
 * feed's elements and then inverts every rate. The ECB branch first rebases its euro-quoted rates
 * on AUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Risk.Platform.Logic
{
    public class RateLoader
    {
        public async Task<List<CurrencyRate>> LoadRatesFromNetwork(string address)
        {
            // GetResponseText turns every download failure into null, so this is the only failure
            // signal from the network step.
            var xmlText = await GetResponseText(address);
            if (xmlText == null) return null;

            // The checks run in this order, so an address that contains several of the substrings
            // goes to the first match.
            if (address.Contains("europa"))
                return ParseFromEcb(xmlText);
            if (address.Contains("floatrates"))
                return ParseFromFloatRates(xmlText);
            if (address.Contains("themoneyconverter"))
                return ParseFromTheMoneyConverter(xmlText);

            throw new ArgumentException("Unknown Url", "address");
        }

        private List<CurrencyRate> ParseFromTheMoneyConverter(string xmlText)
        {
            var xdoc = XDocument.Parse(xmlText);
            if (xdoc.Root == null) return new List<CurrencyRate>();

            // The currency code is the first three characters of the item's title; Single throws
            // if an item has no title element or more than one.
            var rates =
                xdoc.Descendants("item")
                    .Select(x => new CurrencyRate
                    {
                        Currency = x.Elements("title").Single().Value.Substring(0, 3),
                        Rate = CovertDescription(x.Elements("description").Single().Value)
                    })
                    .ToList();

            // Inverting turns, for example, 0.65 into about 1.538; a zero rate would become
            // positive infinity.
            foreach (var rate in rates)
                rate.Rate = 1/rate.Rate;

            return rates;
        }

        /// <summary>
        /// Returns the only space-separated token that contains a dot, parsed with the current
        /// culture. With no such token the rate defaults to 1, and with more than one
        /// SingleOrDefault throws.
        /// </summary>
        private double CovertDescription(string descr)
        {
            var tradingRate = descr.Split(' ').SingleOrDefault(s => s.Contains("."));
            if (tradingRate != null) return double.Parse(tradingRate);

            return 1;
        }

        private async Task<string> GetResponseText(string address)
        {
            try
            {
                // A new HttpClient is created for each call and disposed once the awaited text
                // arrives.
                using (var client = new HttpClient())
                    return await client.GetStringAsync(address);
            }
            catch (Exception)
            {
                // Any exception is swallowed and reported as null, including network errors and
                // the HttpRequestException that GetStringAsync raises for a non-success status.
                return null;
            }
        }

        private List<CurrencyRate> ParseFromEcb(string xmlText)
        {
            var xdoc = XDocument.Parse(xmlText);
            if (xdoc.Root == null) return new List<CurrencyRate>();

            var ns = XNamespace.Get("http://www.ecb.int/vocabulary/2002-08-01/eurofxref");

            // Only Cube elements that carry a currency attribute hold rates; the enclosing Cube
            // elements without one are skipped.
            var rates =
                xdoc.Root.Descendants(ns + "Cube")
                    .Where(x => x.Attributes().Select(d => d.Name).Contains("currency"))
                    .Select(x => new CurrencyRate
                    {
                        Currency = (string) x.Attribute("currency"),
                        Rate = double.Parse((string) x.Attribute("rate"), CultureInfo.InvariantCulture)
                    })
                    .ToList();

            // ECB is EUR based need to convert to AUD based
            rates.Add(new CurrencyRate {Currency = "EUR", Rate = 1});
            // Single throws if the feed has no AUD entry or more than one.
            var aud = rates.Single(r => r.Currency == "AUD").Rate;

            // With EUR 1, USD 1.10 and AUD 1.60 per euro, dividing by AUD gives USD 0.6875 and EUR
            // 0.625 per AUD. Inverting then gives about 1.4545 and exactly 1.6 AUD per unit of USD
            // and EUR.
            foreach (var rate in rates)
                rate.Rate /= aud;
            foreach (var rate in rates)
                rate.Rate = 1/rate.Rate;

            return rates;
        }

        private List<CurrencyRate> ParseFromFloatRates(string xmlText)
        {
            var xdoc = XDocument.Parse(xmlText);
            if (xdoc.Root == null) return new List<CurrencyRate>();

            // Here rates are parsed with the invariant culture, so a dot is always the decimal
            // separator.
            var rates =
                xdoc.Descendants("item")
                    .Select(x => new CurrencyRate
                    {
                        Currency = x.Elements("targetCurrency").Single().Value,
                        Rate = double.Parse(x.Elements("exchangeRate").Single().Value, CultureInfo.InvariantCulture)
                    })
                    .ToList();

            foreach (var rate in rates)
                rate.Rate = 1/rate.Rate;
            return rates;
        }
    }
}
