/*
 * Checks the D4Type reflection helpers and ReflectionHelper.Locate. These cover scanning assembly
 * files for types, reading an embedded resource, resolving type names, creating instances, getting
 * and setting properties by name, and splitting parameter strings. SampleSingleton is the fixture
 * for the instance and property checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using EVDEZA.Connection.Reflection;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    public class SampleSingleton
    {
        /// <summary>
        /// The instance D4Type.Create is expected to hand back instead of building a new one.
        /// </summary>
        private static SampleSingleton singleton = new SampleSingleton();
        public static SampleSingleton Singleton { get { return singleton; } }

        [Obsolete]
        public string Flagged { get; set; }
        public string Plain { get; set; }
    }

    public class ReflectionTests
    {
        [Fact]
        public void FindTypeFromDirectory_FindsImplementationsBeforeTheBaseType()
        {
            // Searching for an interface yields implementations such as EchoApplicationServer, but
            // not the interface itself.
            List<Type> types = D4Type.FindTypeFromDirectory(typeof(IApplicationServerRest), HostInfos.HostFileLocation);
            Assert.Contains(typeof(EchoApplicationServer), types);
            Assert.DoesNotContain(typeof(IApplicationServerRest), types);

            // For a concrete type, the type itself comes last in the list.
            List<Type> records = D4Type.FindTypeFromDirectory(typeof(MessageToken));
            Assert.Equal(typeof(MessageToken), records[records.Count - 1]);

            // In FILENAME mode the results are file paths, cast to string, and the first one is
            // the test assembly.
            var files = D4Type.FindTypeFromDirectory(D4MatchType.FILENAME, HostInfos.HostFileLocation, "EVDEZA.Connection.Tests.dll", new List<Type> { typeof(IApplicationServerRest) });
            Assert.Equal("EVDEZA.Connection.Tests.dll", Path.GetFileName((string)files[0]));

            // A dynamic assembly in the domain has no file, and files not yet loaded are still scanned.
            AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dynamic"), AssemblyBuilderAccess.Run);
            // The fresh folder holds only the copy, so a match there must come from scanning a
            // file that has not been loaded.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(typeof(ReflectionTests).Assembly.Location, Path.Combine(folder, "Copy.dll"));
            var copies = D4Type.FindTypeFromDirectory(D4MatchType.FILENAME, folder, "Copy.dll", new List<Type> { typeof(IApplicationServerRest) });
            Assert.Contains(Path.Combine(folder, "Copy.dll"), copies.ToArray());
        }

        [Fact]
        public void FindRessourcesInAssembly_WithoutADirectory_LooksBesideTheCaller()
        {
            string workingDirectory = Environment.CurrentDirectory;
            // Moves the working directory away so the lookup cannot succeed by finding the file
            // there; the finally block puts it back for other tests.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                using (Stream resource = D4Type.FindRessourcesInAssembly("", "xunit.core.dll", "Xunit.Resources.xunit.core.rd.xml"))
                {
                    Assert.NotNull(resource);
                }
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
        }

        [Fact]
        public void FindType_ByFullOrSimpleName()
        {
            Assert.Equal(typeof(RestToken), D4Type.FindType("EVDEZA.Connection.RestToken"));
            // An unknown namespace still resolves through the simple name SampleSingleton.
            Assert.Equal(typeof(SampleSingleton), D4Type.FindType("Unknown.Namespace.SampleSingleton"));
            Assert.Null(D4Type.FindType("NoSuchTypeAnywhere"));
        }

        [Fact]
        public void Create_UsesTheSingletonOrANewInstance()
        {
            Assert.Same(SampleSingleton.Singleton, D4Type.Create(typeof(SampleSingleton)));
            // A type without a static singleton gets a new instance on each call.
            object created = D4Type.Create(typeof(FlushLocker));
            Assert.IsType<FlushLocker>(created);
            Assert.NotSame(created, D4Type.Create(typeof(FlushLocker)));
            Assert.Null(D4Type.Create(null));
        }

        [Fact]
        public void Properties_ByNameAndByAttribute()
        {
            SampleSingleton sample = new SampleSingleton();
            D4Type.SetPropertyValue("Plain", "value", sample);
            // Setting an unknown property does nothing and throws nothing; reading it returns
            // null.
            D4Type.SetPropertyValue("Unknown", "value", sample);

            Assert.Equal("value", D4Type.GetPropertyValue("Plain", sample));
            Assert.Null(D4Type.GetPropertyValue("Unknown", sample));
            Assert.Equal("Flagged", D4Type.FindPropertyFromAttributeFlag(typeof(SampleSingleton), typeof(ObsoleteAttribute), false).Name);
        }

        [Fact]
        public void CreateListFromD4ParamString_DropsEmptyItems()
        {
            // " ;a;;b ; " splits into " ", "a", "", "b ", " ". The blank and empty items are
            // dropped, and "b " keeps its space. With true, each item keeps the separator in front
            // of it, as in ";a" and ";b".
            Assert.Equal(new object[] { "a", "b " }, D4Type.CreateListFromD4ParamString(" ;a;;b ; ", ";", false).ToArray());
            Assert.Equal(new object[] { ";a", ";b" }, D4Type.CreateListFromD4ParamString(";a;;b", ";", true).ToArray());
            Assert.Empty(D4Type.CreateListFromD4ParamString(null, ";", false));
        }

        [Fact]
        public void ReflectionHelper_LocatesLoadedTypes()
        {
            Assert.Equal(typeof(RestToken), ReflectionHelper.Locate("EVDEZA.Connection.RestToken"));
            Assert.Null(ReflectionHelper.Locate("EVDEZA.Connection.NoSuchType"));
        }
    }
}
