/*
 * Starts the player's modules the way the engine would, then checks that the particle-system
 * module registered its seven types under its own scope in a fixed order, with indexes 0 to 6, and
 * that each registration holding a factory builds an instance of its registered type.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mmo.Tests
{
    public class ModuleTests
    {
        // Job 18: the player's start runs the particle-system module's Initialize, as the engine does.
        [Fact]
        public void StartingTheModulesRegistersTheSevenParticleTypesInOrderUnderTheModule()
        {
            Player.StartModules();
            var registrations = TypeManagerV2.Registrations.Where(r => r.Scope.Name == "UnityEngine__ParticleSystemModule__SFR").ToList();
            Assert.Equal(new[] { typeof(ParticleSystem), typeof(ParticleSystem.MinMaxCurve), typeof(ParticleSystem.MinMaxCurveBlittable),
                typeof(ParticleSystem.MinMaxGradient), typeof(ParticleSystem.MinMaxGradientBlittable),
                typeof(ParticleSystemForceField), typeof(ParticleSystemRenderer) }, registrations.Select(r => r.Type));
            Assert.Equal(Enumerable.Range(0, 7), registrations.Select(r => r.Index));
            Assert.Equal(new[] { 198, 0, 0, 0, 0, 330, 199 }, registrations.Select(r => r.Number));
            Assert.Equal("UnityEngine__ParticleSystemModule____UnityEngine__ParticleSystem__MinMaxCurve", registrations[1].Name);
            // Only registrations with a non-zero factory pointer are instantiated; the count check
            // below pins that exactly three of the seven carry one.
            foreach (var component in registrations.Where(r => r.Factory != IntPtr.Zero))
                Assert.IsType(component.Type, component.CreateInstance());
            Assert.Equal(3, registrations.Count(r => r.Factory != IntPtr.Zero));
        }
    }
}
