using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

// Hand-off between the loader and its licence-check thread.
public class KaState
{
    /// <summary>
    /// Filled in before the thread starts and read by KaSession.
    /// </summary>
    public string Key, Name, OwnerId, Version;
    public string[] Fallbacks;
    public string Phase, Message;
    /// <summary>
    /// KaWorker sets Done last, after Valid and Message.
    /// </summary>
    public bool Done, Valid;
}

internal partial class App
{
    // Licence-server client (API 1.2): init, then license with the key. Tries KaHost,
    // then each fallback address when a host can't be reached.
    public void KaWorker(object state)
    {
        KaState s = (KaState)state;
        try
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = KaPinned;
            HttpClient http = new HttpClient(handler);
            // The timeout applies per request, so one host can take up to 30 s across init and
            // license.
            http.Timeout = TimeSpan.FromSeconds(15);
            List<string> hosts = new List<string>();
            hosts.Add(KaHost);
            hosts.AddRange(s.Fallbacks);
            // Any exception moves on to the next host, including an unreachable host or a reply
            // that isn't JSON or lacks "success". A reply with success false ends the loop. Only
            // the last host's exception reaches the outer catch, which reports its innermost
            // message.
            for (int i = 0; ; i++)
            {
                try { KaSession(http, "https://" + hosts[i] + "/api/1.2/", s); break; }
                catch (Exception) { if (i + 1 == hosts.Count) throw; }
            }
        }
        catch (Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            s.Valid = false;
            s.Message = "License check failed: " + ex.Message;
        }
        s.Done = true;
        GC.KeepAlive(this);
    }

    public static void KaSession(HttpClient http, string url, KaState s)
    {
        s.Phase = "init";
        Dictionary<string, string> form = new Dictionary<string, string>();
        form["type"] = "init";
        form["ver"] = s.Version;
        form["name"] = s.Name;
        form["ownerid"] = s.OwnerId;
        JObject reply = KaPost(http, url, form);
        // A failed init skips the license step. Valid and Message then come from the init reply.
        if ((bool)reply["success"])
        {
            s.Phase = "license";
            form["type"] = "license";
            form["key"] = s.Key;
            // MD5 hex of "MACHINE|user", so it changes with the machine name or the Windows user.
            form["hwid"] = Md5Hex(Environment.MachineName + "|" + Environment.UserName);
            form["sessionid"] = (string)reply["sessionid"];
            reply = KaPost(http, url, form);
        }
        s.Valid = (bool)reply["success"];
        s.Message = (string)reply["message"] ?? "";
    }

    public static JObject KaPost(HttpClient http, string url, Dictionary<string, string> form)
    {
        HttpResponseMessage response = http.PostAsync(url, new FormUrlEncodedContent(form)).GetAwaiter().GetResult();
        return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    // Accepts the server only when a certificate of its chain carries one of KaPins().
    public static bool KaPinned(HttpRequestMessage request, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
    {
        string[] pins = KaPins();
        foreach (X509ChainElement element in chain.ChainElements)
        {
            // A match on any chain element passes, whether the leaf or an issuing CA.
            if (Array.IndexOf(pins, SpkiPinHex(element.Certificate)) >= 0) return true;
        }
        return false;
    }
}
