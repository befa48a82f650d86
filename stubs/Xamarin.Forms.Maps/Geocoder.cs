// Stand-in for Xamarin.Forms.Maps (not served by any registry here): the geocoder answers through the
// platform's hooks, which the platform's FormsMaps.Init fills.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms.Maps
{
    public class Geocoder
    {
        public static Func<string, Task<IEnumerable<Position>>> GetPositionsForAddressAsyncFunc { get; set; }

        public static Func<Position, Task<IEnumerable<string>>> GetAddressesForPositionFuncAsync { get; set; }

        public Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            if (GetPositionsForAddressAsyncFunc == null)
                throw new InvalidOperationException("You MUST call Xamarin.FormsMaps.Init(); prior to using it.");
            return GetPositionsForAddressAsyncFunc(address);
        }

        public Task<IEnumerable<string>> GetAddressesForPositionAsync(Position position)
        {
            if (GetAddressesForPositionFuncAsync == null)
                throw new InvalidOperationException("You MUST call Xamarin.FormsMaps.Init(); prior to using it.");
            return GetAddressesForPositionFuncAsync(position);
        }
    }
}
