/*
 * Names three bonding modes: active-backup, balance-slb and balance-tcp.
 */
namespace Pelsara.App.Core.Network;

public enum BondMode
{
    ActiveBackup,
    BalanceSlb,
    BalanceTcp
}
