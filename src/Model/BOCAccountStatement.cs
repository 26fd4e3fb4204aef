/*
 * Pairs one BOCAccounts record with its AccountsHistory entries. Because BOCAccounts is internal,
 * this class cannot be made public on its own.
 */
namespace mideVel.Model
{
    class BOCAccountStatement
    {
        public AccountsHistory[] transaction { get; set; }
        public BOCAccounts account { get; set; }
    }
}
