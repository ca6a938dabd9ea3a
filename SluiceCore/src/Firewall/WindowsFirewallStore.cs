/*
 * Lists and adds Windows Firewall rules through late-bound COM calls. List walks every rule in a
 * new policy object and keeps those whose grouping matches, ignoring case; Add builds a rule
 * object, copies the record's fields onto it and appends it to the policy's rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sluice.Core.Firewall;

/// <summary>Firewall store backed by the Windows Firewall COM API (HNetCfg.FwPolicy2).</summary>
public sealed class WindowsFirewallStore : IFirewallStore
{
    /// <summary>
    /// These numbers match the firewall API's direction and action values, and 6 is the IP protocol
    /// number for TCP.
    /// </summary>
    private const int DirectionIn = 1;
    private const int DirectionOut = 2;
    private const int ActionBlock = 0;
    private const int ActionAllow = 1;
    private const int Tcp = 6;

    /// <summary>
    /// Each call creates a new policy object, and GetTypeFromProgID throws rather than returning
    /// null if the ProgID is not registered.
    /// </summary>
    private static object Policy() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;

    public IReadOnlyList<FirewallRule> List(string group)
    {
        List<FirewallRule> result = new List<FirewallRule>();

        foreach (object item in ((dynamic)Policy()).Rules)
        {
            dynamic rule = item;
            string grouping = rule.Grouping;
            if (!string.Equals(grouping, group, StringComparison.OrdinalIgnoreCase))
                continue;

            string name = rule.Name;
            string program = rule.ApplicationName;
            // Any direction other than 1 is read as outbound, and any action other than allow is
            // read as block.
            bool inbound = (int)rule.Direction == DirectionIn;
            bool allow = (int)rule.Action == ActionAllow;

            result.Add(new FirewallRule(name, group, inbound, allow, program, null, null, FirewallRule.AllProfiles));
        }

        return result;
    }

    public void Add(FirewallRule rule)
    {
        dynamic fwRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;

        fwRule.Name = rule.Name;
        fwRule.Grouping = rule.Group;
        fwRule.Direction = rule.Inbound ? DirectionIn : DirectionOut;
        fwRule.Action = rule.Allow ? ActionAllow : ActionBlock;

        if (rule.Program != null)
            fwRule.ApplicationName = rule.Program;

        if (rule.LocalTcpPort is int port)
        {
            // Protocol is set before LocalPorts because the API accepts ports only on TCP or UDP
            // rules, so port 8080 is stored as "8080".
            fwRule.Protocol = Tcp;
            fwRule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
        }

        if (rule.RemoteAddresses != null)
            fwRule.RemoteAddresses = rule.RemoteAddresses;

        fwRule.Profiles = rule.Profiles;
        fwRule.Enabled = true;

        ((dynamic)Policy()).Rules.Add(fwRule);
    }

    /// <summary>
    /// Removes every rule with this name; the COM Remove takes one rule a call.
    /// </summary>
    public void Remove(string name)
    {
        object rules = ((dynamic)Policy()).Rules;
        while (Exists(rules, name))
            ((dynamic)rules).Remove(name);
    }

    private static bool Exists(object rules, string name)
    {
        try
        {
            ((dynamic)rules).Item(name);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
