/*
 * Calls AssemblyResolve directly with a null sender, as the event would. A full Newtonsoft.Json
 * display name must yield that assembly, checked by simple name only, and an unknown name must
 * yield null.
 */
using System;
using Xunit;

namespace Evvinor.Unidanfe.Tests
{
    public class AssemblyResolverTests
    {
        [Fact]
        public void AssemblyResolveAchaOAssemblyAoLadoDaBiblioteca()
        {
            var assembly = AssemblyResolver.AssemblyResolve(null, new ResolveEventArgs("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed"));

            Assert.Equal("Newtonsoft.Json", assembly.GetName().Name);
        }

        [Fact]
        public void AssemblyResolveDeNomeDesconhecidoDaNull()
        {
            Assert.Null(AssemblyResolver.AssemblyResolve(null, new ResolveEventArgs("Evvinor.NaoExiste, Version=1.0.0.0")));
        }
    }
}
