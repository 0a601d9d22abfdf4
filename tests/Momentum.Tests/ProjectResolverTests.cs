using System.Collections.Generic;
using Momentum.Core;
using Xunit;

namespace Momentum.Tests
{
    public class ProjectResolverTests
    {
        static readonly List<MomentumProject> Projects = new List<MomentumProject>
        {
            new MomentumProject { Id = "p1", Name = "Harbor View - Mechanical", ProjectNumber = "24-117" },
            new MomentumProject { Id = "p2", Name = "North Hall", Aliases = new List<string> { "NH Dorm" }, AssignedModelerIds = new List<string> { "me" } },
            new MomentumProject { Id = "p3", Name = "Harbor Yard" }
        };

        [Theory]
        [InlineData(@"C:\Models\Harbor View_MEP (detached).rvt", null, "p1")]
        [InlineData("24-117 Level 2 ducts", null, "p1")]
        [InlineData("nh-dorm_central.rvt", null, "p2")]
        [InlineData("Unrelated model.rvt", "me", "p2")]
        [InlineData("Unrelated model.rvt", "someone", null)]
        [InlineData("Harbor View North Hall combined.rvt", null, null)]
        public void MatchDocToProjectFindsOneProjectOrNone(string doc, string me, string expected)
        {
            Assert.Equal(expected, ProjectResolver.MatchDocToProject(doc, Projects, me));
        }
    }
}
