// Stand-in for the weaver of ReactiveUI.Fody, which no registry here serves. For every
// auto-property marked [Reactive] on a class that implements ReactiveUI.IReactiveObject, it
// replaces the setter body with
//   this.RaiseAndSetIfChanged(ref <backing field>, value, "PropertyName");
// so the property raises PropertyChanging/PropertyChanged like a hand-written one.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ReactiveWeaver : BaseModuleWeaver
{
    const string AttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override bool ShouldCleanReference => false;

    /// <summary>
    /// Only [Reactive] properties are woven here; ReactiveUI.Fody also weaves
    /// [ObservableAsProperty] properties, which this stub leaves as they are.
    /// </summary>
    public override void Execute()
    {
        var extensions = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions");
        var raiseAndSet = ModuleDefinition.ImportReference(extensions.Methods.Single(m =>
            m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4));

        foreach (var type in ModuleDefinition.GetTypes().Where(t => t.IsClass && IsReactiveObject(t)))
        {
            foreach (var property in type.Properties)
            {
                var attribute = property.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == AttributeName);
                if (attribute == null)
                    continue;
                var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                if (field == null || property.SetMethod == null)
                    throw new WeavingException($"[Reactive] {type.FullName}.{property.Name} must be an auto-property with a setter.");

                var call = new GenericInstanceMethod(raiseAndSet);
                call.GenericArguments.Add(type);
                call.GenericArguments.Add(property.PropertyType);

                var body = property.SetMethod.Body;
                body.Instructions.Clear();
                body.Variables.Clear();
                body.ExceptionHandlers.Clear();
                var il = body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, field);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldstr, property.Name);
                il.Emit(OpCodes.Call, call);
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
                body.OptimizeMacros();
                property.CustomAttributes.Remove(attribute);
            }
        }
    }

    static bool IsReactiveObject(TypeDefinition type)
    {
        for (var t = type; t != null; t = t.BaseType?.Resolve())
        {
            if (t.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                return true;
        }
        return false;
    }
}
