using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;

// The stand-ins hold global state (scene, time, menu), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeatherMod.Tests
{
    public class WeatherTests
    {
        [Fact]
        public void InitialisedModPutsTheWeatherPageWithItsEntriesInOrder()
        {
            Page.Root = new Page("BoneMenu", Color.white);
            var mod = new Mod { LoggerInstance = new MelonLogger.Instance("Weather") };
            mod.OnInitializeMelon();

            var page = Assert.Single(Page.Root.Pages);
            Assert.Equal("Weather", page.Name);
            Assert.Equal(new[] { "Rain", "Snow", "Intensity", "Rain Volume", "Sky Darkness", "Wind", "Thunder", "Puddles",
                                 "Screen Droplets", "Snow Buildup" }, page.Elements.Select(e => e.ElementName));
        }
    }
}
