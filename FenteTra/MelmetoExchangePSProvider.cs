/*
 * Declares an internal class whose only member is an empty constructor.
 */
using Microsoft.Win32;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace FenteTra
{
    class MelmetoExchangePSProvider
    {
        public MelmetoExchangePSProvider()
        {
        }
    }
}
