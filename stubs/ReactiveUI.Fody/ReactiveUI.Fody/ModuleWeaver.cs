// Stand-in for the ReactiveUI.Fody weaver (not usable here): a small in-solution Fody weaver.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace ReactiveUI.Fody
{
    /// <summary>
    /// Turns the setter of each [Reactive] auto-property of an IReactiveObject class (ReactiveObject and its
    /// descendants) into <c>this.RaiseAndSetIfChanged(ref backingField, value, "Name")</c>.
    /// Properties of other classes are left as they are.
    /// </summary>
    public class ModuleWeaver : BaseModuleWeaver
    {
        const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";
        const string ReactiveObjectInterfaceName = "ReactiveUI.IReactiveObject";

        /// <summary>Rewrites the setters.</summary>
        public override void Execute()
        {
            // This stub weaves only [Reactive] properties, while the ReactiveUI.Fody package's
            // weaver also handles [ObservableAsProperty] and [ReactiveDependency] properties.
            MethodDefinition raise = null;
            foreach (var type in ModuleDefinition.GetTypes().Where(t => t.IsClass))
            {
                var properties = type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName)).ToList();
                if (properties.Count == 0 || !IsReactiveObject(type))
                {
                    continue;
                }

                raise ??= FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
                    .Single(m => m.Name == "RaiseAndSetIfChanged" && m.GenericParameters.Count == 2 && m.Parameters.Count == 4);
                foreach (var property in properties)
                {
                    Weave(type, property, raise);
                }
            }
        }

        void Weave(TypeDefinition type, PropertyDefinition property, MethodDefinition raise)
        {
            var setter = property.SetMethod;
            var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
            if (setter == null || setter.IsStatic || field == null)
            {
                WriteWarning($"[Reactive] {type.FullName}.{property.Name} is not an instance auto-property with a setter: left as it is.");
                return;
            }

            // For a generic class, the field and TObj are taken on the class instantiated with its own parameters.
            TypeReference self = type;
            FieldReference fieldRef = field;
            if (type.HasGenericParameters)
            {
                self = type.MakeGenericInstanceType(type.GenericParameters.ToArray());
                fieldRef = new FieldReference(field.Name, field.FieldType, self);
            }

            var call = new GenericInstanceMethod(ModuleDefinition.ImportReference(raise));
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(property.PropertyType);

            var body = setter.Body;
            body.Instructions.Clear();
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            setter.DebugInformation.SequencePoints.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, fieldRef);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            WriteDebug($"[Reactive] {type.FullName}.{property.Name} woven.");
        }

        static bool IsReactiveObject(TypeDefinition type)
        {
            for (var t = type; t != null; t = t.BaseType?.Resolve())
            {
                if (t.Interfaces.Any(i => i.InterfaceType.FullName == ReactiveObjectInterfaceName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>ReactiveUI holds IReactiveObjectExtensions.</summary>
        public override IEnumerable<string> GetAssembliesForScanning()
        {
            yield return "ReactiveUI";
        }
    }
}
