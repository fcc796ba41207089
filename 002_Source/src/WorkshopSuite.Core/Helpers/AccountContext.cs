namespace WorkshopSuite.Helpers;

/// <summary>The account whose tier decides which columns the transactions PDF shows; none is set in this program.</summary>
public static class AccountContext
{
    public static Account? CurrentAccount { get; set; }

    public sealed class Account
    {
        public int UserTier { get; set; }
    }
}
