/*
 * Checks JobCopyName.Next. The source is trimmed and existing names are compared ignoring case. A
 * numbered copy suffix is stripped before numbering: existing "(копия)" and "(копия 2)" give
 * "(копия 3)". A name that is only the suffix gets a suffix of its own. Existing names are passed
 * '|'-separated.
 */
using BackupManager.Application.Jobs;

namespace BackupManager.Tests.Application;

public sealed class JobCopyNameTests
{
    [Theory]
    [InlineData("Бухгалтерия", "", "Бухгалтерия (копия)")]
    [InlineData(" Бухгалтерия ", "бухгалтерия (КОПИЯ)", "Бухгалтерия (копия 2)")]
    [InlineData("Бухгалтерия (копия 2)", "Бухгалтерия (копия)|Бухгалтерия (копия 2)", "Бухгалтерия (копия 3)")]
    [InlineData("(копия)", "", "(копия) (копия)")]
    public void Copy_name_is_the_first_free_one(string source, string existing, string expected)
        => Assert.Equal(expected, JobCopyName.Next(source, existing.Split('|', StringSplitOptions.RemoveEmptyEntries)));
}
