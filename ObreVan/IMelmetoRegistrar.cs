/*
 * Declares the COM-visible interface for checking, registering and removing two transport agents,
 * controlling the MSExchangeTransport service, and reading the last error message.
 */
using System;
using System.Runtime.InteropServices;

namespace ObreVan
{
    [ComVisible(true), Guid("3FAC5E91-0BF4-4f19-9024-FD3A70AF6DB1")]
    public interface IMelmetoRegistrar
    {
        int IsAgentRegisteredSmtp();
        int RegisterAgentSmtp();
        int UnregisterAgentSmtp();

        int IsAgentRegisteredRouting();
        int RegisterAgentRouting();
        int UnregisterAgentRouting();

        int StartEdgeTransport();
        int StopEdgeTransport();

        int RestartEdgeTransport();

        // Utility
        string GetLastError();
    }
}
