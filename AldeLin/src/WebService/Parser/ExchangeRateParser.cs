/*
 * Builds a map from currency code to exchange rate from the exchange-rate section of the
 * init-config response. Only entries with both a code and a non-empty rate are kept.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    public static class ExchangeRateParser
    {
        private static string TAG_CURR_CODE = "CurrCode";
        private static string TAG_CURR_EXCH_RATE = "CurrExchRate";
        private static string EXCH_RATE_NAMESPACE = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        static public Dictionary<string, double> Parse(XElement soap)
        {
            var exchangeRates = new Dictionary<string, double>();

            try
            {
                foreach (XElement item in soap.Elements())
                {
                    string currCode = (string)item.Element(XName.Get(TAG_CURR_CODE, EXCH_RATE_NAMESPACE));
                    double? rate = null;
                    var e = item.Element(XName.Get(TAG_CURR_EXCH_RATE, EXCH_RATE_NAMESPACE));

                    if (e.Value.Length > 0)
			        {
                        // The conversion uses XML number format, so "1.25" parses whatever the
                        // device culture is, while "1,25" throws and ends in InvalidSOAPException.
                        rate = (double?)e;			 
			        }                    

                    if (!string.IsNullOrEmpty(currCode) && rate.HasValue)
                    {
                        // The indexer overwrites, so a repeated currency code keeps the rate of
                        // its last entry.
                        exchangeRates[currCode] = rate.Value;
                    }
                }
                return exchangeRates;
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }
    }
}
