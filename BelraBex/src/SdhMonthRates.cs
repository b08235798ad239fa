/*
 * Adds to the partial class a private struct that holds three integers: a rate name ID, a month
 * and a year.
 */
using DatabaseHandlers;
using Infrastructure.Common.Models;
using Newtonsoft.Json;
using System.Net.Http;
using static Infrastructure.Common.Models.RatesManuModel;
namespace BelraBex
{
    public partial class SdhMonthRates
    {
        /// <summary>
        /// A mutable value type; a default instance has all three fields set to zero.
        /// </summary>
        private struct CompletedAPIRate
        {
            public int RateNameID;
            public int Month;
            public int Year;
        }
    }
}
