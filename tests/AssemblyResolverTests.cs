/*
 * Checks that a parser made for a code base lets Assembly.Load find assemblies in that code base's
 * folder, and that the lookup ends once the parser is destroyed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public unsafe class AssemblyResolverTests {
    private static void Emit(string folder, string name) {
        AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
        builder.DefineDynamicModule(name, name + ".dll");
        builder.Save(name + ".dll");
    }

    [Fact]
    public void ParserResolvesAssembliesFromTheCodeBaseFolderWhileItExists() {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Fresh names keep assemblies from other runs from satisfying the loads.
        string first = "Resolved" + Guid.NewGuid().ToString("N");
        string second = "Unresolved" + Guid.NewGuid().ToString("N");
        Emit(folder, first);
        Emit(folder, second);

        CBamlParser parser;
        fixed (char* codeBase = Path.Combine(folder, "Page.dll")) {
            CBamlParser* t = Module1.CreateParser(&parser, codeBase);
            Assert.Equal(first, Assembly.Load(first).GetName().Name);
            Module1.DestroyParser(t);
        }
        // The second assembly was never loaded while the parser lived, so only the folder lookup
        // could have found it.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load(second));
    }
}
