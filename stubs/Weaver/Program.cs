// Stand-in for the network library's compile-time weaver.
// Usage: dotnet Weaver.dll <path-to-assembly.dll>
// Rewrites the assembly in place: [Command], [ClientRpc] and (in NetworkBehaviours) [Server]
// methods get a prologue that calls the runtime hooks of the Weaving class in the Stubs assembly.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string Marker = "<Woven>";

    static MethodReference command, clientRpc, server;

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet Weaver.dll <path-to-assembly.dll>");
            return 1;
        }
        string path = args[0];
        string name = Path.GetFileName(path);
        bool hasPdb = File.Exists(Path.ChangeExtension(path, ".pdb"));
        var readerParameters = new ReaderParameters { ReadWrite = true, InMemory = true, ReadSymbols = hasPdb };
        using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path, readerParameters))
        {
            ModuleDefinition module = assembly.MainModule;
            if (module.Types.Any(t => t.Name == Marker))
            {
                Console.WriteLine("Weaver: " + name + " already woven");
                return 0;
            }
            AssemblyNameReference stubs = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Stubs");
            if (stubs == null)
            {
                Console.WriteLine("Weaver: " + name + " does not reference Stubs, skipped");
                return 0;
            }

            var weaving = new TypeReference("Mirror", "Weaving", module, stubs);
            var networkBehaviour = new TypeReference("Mirror", "NetworkBehaviour", module, stubs);
            var objects = new ArrayType(module.TypeSystem.Object);
            command = Hook(module, weaving, "Command", networkBehaviour, module.TypeSystem.String, objects);
            clientRpc = Hook(module, weaving, "ClientRpc", networkBehaviour, module.TypeSystem.String, objects);
            server = Hook(module, weaving, "Server", module.TypeSystem.String);

            int count = 0;
            foreach (TypeDefinition type in module.GetTypes().ToList())
            {
                bool isNetworkBehaviour = IsNetworkBehaviour(type);
                foreach (MethodDefinition method in type.Methods)
                {
                    if (method.HasBody && Weave(method, isNetworkBehaviour))
                        count++;
                }
            }

            module.Types.Add(new TypeDefinition("", Marker,
                TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            assembly.Write(path, new WriterParameters { WriteSymbols = hasPdb });
            Console.WriteLine("Weaver: woven " + count + " methods in " + name);
        }
        return 0;
    }

    static MethodReference Hook(ModuleDefinition module, TypeReference weaving, string name, params TypeReference[] parameters)
    {
        var hook = new MethodReference(name, module.TypeSystem.Boolean, weaving) { HasThis = false };
        foreach (TypeReference parameter in parameters)
            hook.Parameters.Add(new ParameterDefinition(parameter));
        return hook;
    }

    static bool IsNetworkBehaviour(TypeDefinition type)
    {
        TypeReference baseType = type.BaseType;
        while (baseType is TypeDefinition definition)
            baseType = definition.BaseType;
        return baseType != null && baseType.FullName == "Mirror.NetworkBehaviour";
    }

    static CustomAttribute Find(MethodDefinition method, string fullName)
    {
        return method.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == fullName);
    }

    /// <summary>
    /// Only [Command], [ClientRpc] and [Server] are woven here. Mirror's weaver also handles
    /// [SyncVar], [TargetRpc] and [Client], and generates readers and writers.
    /// </summary>
    static bool Weave(MethodDefinition method, bool isNetworkBehaviour)
    {
        // [Command] and [ClientRpc] are woven in any type here, whereas Mirror's weaver reports an
        // error outside a NetworkBehaviour.
        CustomAttribute commandAttribute = Find(method, "Mirror.CommandAttribute");
        CustomAttribute clientRpcAttribute = Find(method, "Mirror.ClientRpcAttribute");
        CustomAttribute serverAttribute = isNetworkBehaviour ? Find(method, "Mirror.ServerAttribute") : null;
        if (commandAttribute == null && clientRpcAttribute == null && serverAttribute == null)
            return false;

        MethodBody body = method.Body;
        body.SimplifyMacros();
        ILProcessor il = body.GetILProcessor();
        Instruction first = body.Instructions[0];
        if (commandAttribute != null)
        {
            il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
            il.InsertBefore(first, il.Create(OpCodes.Ldstr, method.Name));
            LoadArguments(method, il, first);
            il.InsertBefore(first, il.Create(OpCodes.Call, command));
        }
        else if (clientRpcAttribute != null)
        {
            il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
            il.InsertBefore(first, il.Create(OpCodes.Ldstr, method.Name));
            LoadArguments(method, il, first);
            il.InsertBefore(first, il.Create(OpCodes.Call, clientRpc));
        }
        else
        {
            // A [Server] method asks the hook, whereas Mirror's weaver inlines a
            // NetworkServer.active check that logs a warning and returns the default.
            il.InsertBefore(first, il.Create(OpCodes.Ldstr, method.DeclaringType.Name + "." + method.Name));
            il.InsertBefore(first, il.Create(OpCodes.Call, server));
        }
        // The original body stays and runs when the hook returns true. Mirror instead moves it
        // into a generated method and makes the call send a network message.
        il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
        LoadDefault(method, il, first);
        il.InsertBefore(first, il.Create(OpCodes.Ret));
        body.OptimizeMacros();
        return true;
    }

    // Pushes new object[] { arg1, arg2, ... }, value-type arguments boxed.
    static void LoadArguments(MethodDefinition method, ILProcessor il, Instruction before)
    {
        il.InsertBefore(before, il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        il.InsertBefore(before, il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object));
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            ParameterDefinition parameter = method.Parameters[i];
            il.InsertBefore(before, il.Create(OpCodes.Dup));
            il.InsertBefore(before, il.Create(OpCodes.Ldc_I4, i));
            il.InsertBefore(before, il.Create(OpCodes.Ldarg, parameter));
            if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter)
                il.InsertBefore(before, il.Create(OpCodes.Box, parameter.ParameterType));
            il.InsertBefore(before, il.Create(OpCodes.Stelem_Ref));
        }
    }

    // Pushes the default value of the method's return type (nothing for void).
    static void LoadDefault(MethodDefinition method, ILProcessor il, Instruction before)
    {
        TypeReference type = method.ReturnType;
        if (type.MetadataType == MetadataType.Void)
            return;
        if (type.IsValueType || type.IsGenericParameter)
        {
            var local = new VariableDefinition(type);
            method.Body.Variables.Add(local);
            il.InsertBefore(before, il.Create(OpCodes.Ldloca, local));
            il.InsertBefore(before, il.Create(OpCodes.Initobj, type));
            il.InsertBefore(before, il.Create(OpCodes.Ldloc, local));
        }
        else
        {
            il.InsertBefore(before, il.Create(OpCodes.Ldnull));
        }
    }
}
