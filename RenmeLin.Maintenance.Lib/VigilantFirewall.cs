/*
 * Builds an outbound kill switch through late-bound COM calls to the Windows Firewall policy
 * object. The first Start after construction or after a Reset snapshots the per-profile settings
 * and disables enabled outbound allow rules, remembering their names. Every Start then turns the
 * firewall on and sets outbound to block for the domain, private and public profiles, and allows
 * only the OpenVPN executable out. Connected adds a second allow rule for the TAP interface. Reset
 * removes both rules, writes the snapshot back and re-enables the remembered rules, then drops the
 * snapshot so the next Start takes a fresh one. Errors are logged, not thrown.
 */
using System;
using RenmeLin.Common;
using RenmeLin.VPN;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// Vigilant mode's kill switch, done with Windows Firewall (HNetCfg.FwPolicy2): outbound
    /// traffic is blocked but for OpenVPN and, once connected, the TAP adapter. The state before
    /// Start is kept in a FirewallBackup and put back by Reset.
    /// </summary>
    public class VigilantFirewall
    {
        /// <summary>
        /// These are the Windows Firewall profile flags 1, 2 and 4. Each one is used as the index
        /// of the per-profile properties.
        /// </summary>
        private const int PROFILE_DOMAIN = 1;
        private const int PROFILE_PRIVATE = 2;
        private const int PROFILE_PUBLIC = 4;
        /// <summary>
        /// Windows Firewall action values: 0 means block and 1 means allow.
        /// </summary>
        private const int ACTION_BLOCK = 0;
        private const int ACTION_ALLOW = 1;
        /// <summary>
        /// In Windows Firewall rule direction values, 1 is inbound and 2 is outbound.
        /// </summary>
        private const int DIRECTION_OUT = 2;
        /// <summary>
        /// Both rule names serve as keys for Rules.Remove, so AddRule and Reset find the rules by
        /// these exact strings.
        /// </summary>
        private const string RULE_VPN = "EvdaLix OpenVPN";
        private const string RULE_TUNNEL = "EvdaLix tunnel";

        /// <summary>
        /// This single shared instance holds the one backup, so Start and Reset have to go through
        /// GetInstance to pair up.
        /// </summary>
        private static VigilantFirewall singletonInstance;
        public static VigilantFirewall GetInstance()
        {
            if (singletonInstance == null)
                singletonInstance = new VigilantFirewall();
            return singletonInstance;
        }

        /// <summary>
        /// Null means no snapshot is held. It gates both the snapshot in Start and any work in
        /// Reset.
        /// </summary>
        private FirewallBackup _backup;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Each call creates a new COM policy object. The true argument makes GetTypeFromProgID
        /// throw when the ProgID is not registered.
        /// </summary>
        private static dynamic GetPolicy()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
        }

        public void Start()
        {
            try
            {
                dynamic policy = GetPolicy();
                // Only the first Start snapshots, so a repeated Start does not save the already
                // blocking state as the one to restore.
                if (_backup == null)
                {
                    _backup = new FirewallBackup
                    {
                        DomainEnabled = policy.FirewallEnabled[PROFILE_DOMAIN],
                        PrivateEnabled = policy.FirewallEnabled[PROFILE_PRIVATE],
                        PublicEnabled = policy.FirewallEnabled[PROFILE_PUBLIC],
                        BlockAllInboundDomain = policy.BlockAllInboundTraffic[PROFILE_DOMAIN],
                        BlockAllInboundPrivate = policy.BlockAllInboundTraffic[PROFILE_PRIVATE],
                        BlockAllInboundPublic = policy.BlockAllInboundTraffic[PROFILE_PUBLIC],
                        DefaultInboundDomain = policy.DefaultInboundAction[PROFILE_DOMAIN],
                        DefaultInboundPrivate = policy.DefaultInboundAction[PROFILE_PRIVATE],
                        DefaultInboundPublic = policy.DefaultInboundAction[PROFILE_PUBLIC],
                        DefaultOutboundDomain = policy.DefaultOutboundAction[PROFILE_DOMAIN],
                        DefaultOutboundPrivate = policy.DefaultOutboundAction[PROFILE_PRIVATE],
                        DefaultOutboundPublic = policy.DefaultOutboundAction[PROFILE_PUBLIC]
                    };
                    // Outbound allow rules would let traffic leave beside the tunnel: they are
                    // turned off and remembered.
                    foreach (dynamic rule in policy.Rules)
                    {
                        // Only rules that are enabled, outbound and allow are touched. Inbound
                        // rules and block rules stay as they are.
                        if (rule.Enabled && rule.Direction == DIRECTION_OUT && rule.Action == ACTION_ALLOW)
                        {
                            _backup.EnabledRules.Add(rule.Name);
                            rule.Enabled = false;
                        }
                    }
                }

                foreach (int profile in new[] { PROFILE_DOMAIN, PROFILE_PRIVATE, PROFILE_PUBLIC })
                {
                    // The firewall is forced on even for profiles the user had turned off, and the
                    // snapshot lets Reset turn them back off.
                    policy.FirewallEnabled[profile] = true;
                    policy.DefaultOutboundAction[profile] = ACTION_BLOCK;
                }
                // The rule allows by executable path, so OpenVPN can reach its servers while every
                // other program is blocked.
                AddRule(policy, RULE_VPN, OpenVPNManager.GetVPNPath(), null);
                // This is reached only when every step above succeeded. A failure leaves IsRunning
                // unchanged, though the changes made before the failure stay in place.
                IsRunning = true;
                Logger.Log("Vigilant firewall started", Logger.LogType.FIREWALL);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.FIREWALL);
            }
        }

        /// <summary>
        /// Lets everything out through the TAP adapter once the tunnel is up.
        /// </summary>
        public void Connected()
        {
            try
            {
                // The rule names only the TAP interface and no program, so once connected any
                // program may send through the tunnel. Everything else stays blocked.
                AddRule(GetPolicy(), RULE_TUNNEL, null, new object[] { TapManager.TapName });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.FIREWALL);
            }
        }

        /// <summary>
        /// Puts back the firewall as it was before Start; IsRunning is left as it is.
        /// </summary>
        public void Reset()
        {
            // Without a snapshot there is nothing to restore, so a Reset before Start, or a second
            // Reset, does nothing.
            if (_backup == null)
                return;

            try
            {
                dynamic policy = GetPolicy();
                // The added allow rules are removed before the profile defaults are restored.
                policy.Rules.Remove(RULE_VPN);
                policy.Rules.Remove(RULE_TUNNEL);
                policy.FirewallEnabled[PROFILE_DOMAIN] = _backup.DomainEnabled;
                policy.FirewallEnabled[PROFILE_PRIVATE] = _backup.PrivateEnabled;
                policy.FirewallEnabled[PROFILE_PUBLIC] = _backup.PublicEnabled;
                policy.BlockAllInboundTraffic[PROFILE_DOMAIN] = _backup.BlockAllInboundDomain;
                policy.BlockAllInboundTraffic[PROFILE_PRIVATE] = _backup.BlockAllInboundPrivate;
                policy.BlockAllInboundTraffic[PROFILE_PUBLIC] = _backup.BlockAllInboundPublic;
                policy.DefaultInboundAction[PROFILE_DOMAIN] = _backup.DefaultInboundDomain;
                policy.DefaultInboundAction[PROFILE_PRIVATE] = _backup.DefaultInboundPrivate;
                policy.DefaultInboundAction[PROFILE_PUBLIC] = _backup.DefaultInboundPublic;
                policy.DefaultOutboundAction[PROFILE_DOMAIN] = _backup.DefaultOutboundDomain;
                policy.DefaultOutboundAction[PROFILE_PRIVATE] = _backup.DefaultOutboundPrivate;
                policy.DefaultOutboundAction[PROFILE_PUBLIC] = _backup.DefaultOutboundPublic;
                // Rules are re-enabled by name, so every rule that shares a remembered name is
                // turned back on.
                foreach (dynamic rule in policy.Rules)
                {
                    if (_backup.EnabledRules.Contains(rule.Name))
                        rule.Enabled = true;
                }
                // The snapshot is dropped only after every step succeeded. An exception keeps it,
                // so a later Reset can try again.
                _backup = null;
                Logger.Log("Vigilant firewall reset", Logger.LogType.FIREWALL);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.FIREWALL);
            }
        }

        private static void AddRule(dynamic policy, string name, string applicationName, object[] interfaces)
        {
            // Removing by name first makes repeated Start or Connected calls replace the rule
            // instead of adding duplicates.
            policy.Rules.Remove(name);
            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
            rule.Name = name;
            rule.Direction = DIRECTION_OUT;
            rule.Action = ACTION_ALLOW;
            rule.Enabled = true;
            if (applicationName != null)
                rule.ApplicationName = applicationName;
            if (interfaces != null)
                rule.Interfaces = interfaces;
            policy.Rules.Add(rule);
        }
    }
}
