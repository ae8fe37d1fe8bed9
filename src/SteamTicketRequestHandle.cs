/*
 * Requests one platform auth ticket when constructed and records its outcome for callers to poll
 * through finished, result and ticket. The constructor subscribes to the ticket event before it
 * requests, and a zero handle marks an immediate failure.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

public class SteamTicketRequestHandle
{
    public bool finished { get; private set; }
    public Result result { get; private set; }
    public string ticket { get; private set; }
    public uint handle { get; private set; }

    public SteamTicketRequestHandle()
    {
        PlatformService.eventAuthTicketReceived += new PlatformService.AuthTicketReceivedHandler(this.OnAuthTicketReceived);
        this.handle = PlatformService.RequestAuthTicket();
        if (this.handle == 0U)
        {
            PlatformService.eventAuthTicketReceived -= new PlatformService.AuthTicketReceivedHandler(this.OnAuthTicketReceived);
            this.finished = true;
            this.result = Result.Fail;
            this.ticket = null;
            UnityEngine.Debug.LogError("Auth ticket request failed");
        }
    }

    private void OnAuthTicketReceived(Result result, string ticket, uint handle)
    {
        // Zero handles and replies to other requests are ignored; the matching reply unsubscribes
        // so later events cannot overwrite the stored result.
        if (handle != 0U && handle == this.handle)
        {
            PlatformService.eventAuthTicketReceived -= new PlatformService.AuthTicketReceivedHandler(this.OnAuthTicketReceived);
            this.finished = true;
            this.result = result;
            this.ticket = ticket;
        }
    }
}
