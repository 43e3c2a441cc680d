#nullable enable
#pragma warning disable CS8019
#pragma warning disable IDE0005

using PolyType;

namespace PolyType.SourceGenerator
{
    /// <summary>
    /// Provides a <see cref="global::PolyType.ITypeShapeProvider"/> implementation using a PolyType source generator.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("PolyType.SourceGenerator.PolyTypeGenerator", "1.3.1+a887f0b4e3")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class TypeShapeProvider_Pelsara_App_Core : global::PolyType.SourceGenModel.SourceGenTypeShapeProvider
    {
        const global::System.Reflection.BindingFlags __BindingFlags_Instance_All = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
        const global::System.Reflection.BindingFlags __BindingFlags_All = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        const ulong __RequiredMembersMask_IHolderClientCallback_0_OnTopicChangedAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderClientCallback_1_OnInstallModeChangedAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderRpc_0_SubscribeAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderRpc_1_RefreshTopicAsync = 7UL;
        const ulong __RequiredMembersMask_IHolderRpc_2_IsUpdatingProductsAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderRpc_3_IsUpdatingModulesAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderRpc_4_NotifyInstallStateChangedAsync = 3UL;
        const ulong __RequiredMembersMask_IHolderRpc_5_SetPendingRestartAsync = 1UL;
        const ulong __RequiredMembersMask_IHolderRpc_6_TrackOperationAsync = 7UL;
        const ulong __RequiredMembersMask_IHolderRpc_7_RefreshOperationAsync = 7UL;
        const ulong __RequiredMembersMask_IHolderRpc_8_ClearCompletedOperationsAsync = 3UL;
        const ulong __RequiredMembersMask_TopicSnapshot = 15UL;
        
        /// <summary>
        /// The default singleton <see cref="TypeShapeProvider_Pelsara_App_Core"/> instance.
        /// </summary>
        public static TypeShapeProvider_Pelsara_App_Core Default { get; } = new();
        TypeShapeProvider_Pelsara_App_Core() { }

        // Caches instances of derived wellKnown types. Use Interlocked.CompareExchange
        // since it can happen that multiple threads invoke the getters to a reference type property at the same instance.
        T? __Init_Singleton<T>(ref T? field, T value) where T : class
            => global::System.Threading.Interlocked.CompareExchange(ref field, value, null) ?? value;

        public override global::PolyType.ITypeShape? GetTypeShape(global::System.Type type)
        {
            return (type?.ToString()) switch
            {
                "Pelsara.App.Rpc.TopicSnapshot[]" => Create_Array_TopicSnapshot(type),
                "System.Boolean" => Create_Boolean(type),
                "System.Threading.CancellationToken" => Create_CancellationToken(type),
                "System.Guid" => Create_Guid(type),
                "Pelsara.App.Rpc.IHolderClientCallback" => Create_IHolderClientCallback(type),
                "Pelsara.App.Rpc.IHolderRpc" => Create_IHolderRpc(type),
                "System.Int64" => Create_Int64(type),
                "System.String" => Create_String(type),
                "Pelsara.App.Rpc.TopicSnapshot" => Create_TopicSnapshot(type),
                "PolyType.Abstractions.Unit" => Create_Unit(type),
                _ => null,
            };
        }

        // Array TopicSnapshot
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape Create_Array_TopicSnapshot(global::System.Type type)
        {
            if (type != typeof(global::Pelsara.App.Rpc.TopicSnapshot[])) return null;
            return Array_TopicSnapshot;
        }

        public global::PolyType.ITypeShape<global::Pelsara.App.Rpc.TopicSnapshot[]> Array_TopicSnapshot
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_Array_TopicSnapshot());
        }

        private global::PolyType.ITypeShape<global::Pelsara.App.Rpc.TopicSnapshot[]> __Create_Array_TopicSnapshot()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenEnumerableTypeShape<global::Pelsara.App.Rpc.TopicSnapshot[], global::Pelsara.App.Rpc.TopicSnapshot>() { ElementTypeFactory = () => TopicSnapshot, ConstructionStrategy = global::PolyType.Abstractions.CollectionConstructionStrategy.Parameterized, ParameterizedConstructor = static (values, in options) => values.ToArray(), SupportedComparer = global::PolyType.Abstractions.CollectionComparerOptions.None, GetEnumerable = static obj => obj, Rank = 1 };
            shape.Provider = this;
            return shape;
        }

        // Boolean
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_Boolean(global::System.Type type)
        {
            if (type != typeof(bool)) return null;
            return Boolean;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="bool"/>.
        /// </summary>
        public global::PolyType.ITypeShape<bool> Boolean
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_Boolean());
        }

        private global::PolyType.ITypeShape<bool> __Create_Boolean()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<bool>();
            shape.Provider = this;
            return shape;
        }

        // CancellationToken
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_CancellationToken(global::System.Type type)
        {
            if (type != typeof(global::System.Threading.CancellationToken)) return null;
            return CancellationToken;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="global::System.Threading.CancellationToken"/>.
        /// </summary>
        public global::PolyType.ITypeShape<global::System.Threading.CancellationToken> CancellationToken
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_CancellationToken());
        }

        private global::PolyType.ITypeShape<global::System.Threading.CancellationToken> __Create_CancellationToken()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::System.Threading.CancellationToken>();
            shape.Provider = this;
            return shape;
        }

        // Guid
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_Guid(global::System.Type type)
        {
            if (type != typeof(global::System.Guid)) return null;
            return Guid;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="global::System.Guid"/>.
        /// </summary>
        public global::PolyType.ITypeShape<global::System.Guid> Guid
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_Guid());
        }

        private global::PolyType.ITypeShape<global::System.Guid> __Create_Guid()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::System.Guid>();
            shape.Provider = this;
            return shape;
        }

        // IHolderClientCallback
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_IHolderClientCallback(global::System.Type type)
        {
            if (type != typeof(global::Pelsara.App.Rpc.IHolderClientCallback)) return null;
            return IHolderClientCallback;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="global::Pelsara.App.Rpc.IHolderClientCallback"/>.
        /// </summary>
        public global::PolyType.ITypeShape<global::Pelsara.App.Rpc.IHolderClientCallback> IHolderClientCallback
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_IHolderClientCallback());
        }

        private global::PolyType.ITypeShape<global::Pelsara.App.Rpc.IHolderClientCallback> __Create_IHolderClientCallback()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Pelsara.App.Rpc.IHolderClientCallback>() { MethodsFactory = __CreateMethods_IHolderClientCallback, AttributeFactory = __CreateAttributes_IHolderClientCallback };
            shape.Provider = this;
            return shape;
        }

        private global::PolyType.Abstractions.IMethodShape[] __CreateMethods_IHolderClientCallback() =>
        [
            __CreateMethod_IHolderClientCallback_0_OnTopicChangedAsync(),
            __CreateMethod_IHolderClientCallback_1_OnInstallModeChangedAsync(),
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderClientCallback_0_OnTopicChangedAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderClientCallback,
            global::PolyType.SourceGenModel.SmallArgumentState<global::Pelsara.App.Rpc.TopicSnapshot>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "OnTopicChangedAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderClientCallback,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderClientCallback_0,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderClientCallback).GetMethod("OnTopicChangedAsync", __BindingFlags_All, default, [typeof(global::Pelsara.App.Rpc.TopicSnapshot), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.OnTopicChangedAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderClientCallback_0() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::Pelsara.App.Rpc.TopicSnapshot>, global::Pelsara.App.Rpc.TopicSnapshot>
            {
                Position = 0,
                Name = "snapshot",
                ParameterType = TopicSnapshot,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderClientCallback).GetMethod("OnTopicChangedAsync", __BindingFlags_All, default, [typeof(global::Pelsara.App.Rpc.TopicSnapshot), ], null)?.GetParameters()[0],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderClientCallback_1_OnInstallModeChangedAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderClientCallback,
            global::PolyType.SourceGenModel.SmallArgumentState<bool>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "OnInstallModeChangedAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderClientCallback,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderClientCallback_1,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderClientCallback).GetMethod("OnInstallModeChangedAsync", __BindingFlags_All, default, [typeof(bool), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.OnInstallModeChangedAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderClientCallback_1() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<bool>, bool>
            {
                Position = 0,
                Name = "installing",
                ParameterType = Boolean,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderClientCallback).GetMethod("OnInstallModeChangedAsync", __BindingFlags_All, default, [typeof(bool), ], null)?.GetParameters()[0],
            },
        ];

        private static global::PolyType.SourceGenModel.SourceGenAttributeInfo[] __CreateAttributes_IHolderClientCallback() =>
        [
            new global::PolyType.SourceGenModel.SourceGenAttributeInfo { Attribute = new global::StreamJsonRpc.JsonRpcContractAttribute(), IsInherited = false },
        ];

        // IHolderRpc
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_IHolderRpc(global::System.Type type)
        {
            if (type != typeof(global::Pelsara.App.Rpc.IHolderRpc)) return null;
            return IHolderRpc;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="global::Pelsara.App.Rpc.IHolderRpc"/>.
        /// </summary>
        public global::PolyType.ITypeShape<global::Pelsara.App.Rpc.IHolderRpc> IHolderRpc
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_IHolderRpc());
        }

        private global::PolyType.ITypeShape<global::Pelsara.App.Rpc.IHolderRpc> __Create_IHolderRpc()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Pelsara.App.Rpc.IHolderRpc>() { MethodsFactory = __CreateMethods_IHolderRpc, AttributeFactory = __CreateAttributes_IHolderRpc };
            shape.Provider = this;
            return shape;
        }

        private global::PolyType.Abstractions.IMethodShape[] __CreateMethods_IHolderRpc() =>
        [
            __CreateMethod_IHolderRpc_0_SubscribeAsync(),
            __CreateMethod_IHolderRpc_1_RefreshTopicAsync(),
            __CreateMethod_IHolderRpc_2_IsUpdatingProductsAsync(),
            __CreateMethod_IHolderRpc_3_IsUpdatingModulesAsync(),
            __CreateMethod_IHolderRpc_4_NotifyInstallStateChangedAsync(),
            __CreateMethod_IHolderRpc_5_SetPendingRestartAsync(),
            __CreateMethod_IHolderRpc_6_TrackOperationAsync(),
            __CreateMethod_IHolderRpc_7_RefreshOperationAsync(),
            __CreateMethod_IHolderRpc_8_ClearCompletedOperationsAsync(),
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_0_SubscribeAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>,
            global::Pelsara.App.Rpc.TopicSnapshot[]>
        {
            Name = "SubscribeAsync",
            IsPublic = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Array_TopicSnapshot,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_0,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("SubscribeAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => new global::System.Threading.Tasks.ValueTask<global::Pelsara.App.Rpc.TopicSnapshot[]>(target.SubscribeAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_0() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
            {
                Position = 0,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("SubscribeAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_1_RefreshTopicAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<(string topic, bool onlineRefresh, global::System.Threading.CancellationToken cancellationToken)>,
            global::Pelsara.App.Rpc.TopicSnapshot>
        {
            Name = "RefreshTopicAsync",
            IsPublic = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = TopicSnapshot,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_1,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshTopicAsync", __BindingFlags_All, default, [typeof(string), typeof(bool), typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 3, 7ul),
            MethodInvoker = static (ref target, ref state) => new global::System.Threading.Tasks.ValueTask<global::Pelsara.App.Rpc.TopicSnapshot>(target.RefreshTopicAsync(state.Arguments.topic!, state.Arguments.onlineRefresh, state.Arguments.cancellationToken)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_1() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string topic, bool onlineRefresh, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 0,
                Name = "topic",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.topic,
                Setter = static (ref state, value) => {
                    state.Arguments.topic = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshTopicAsync", __BindingFlags_All, default, [typeof(string), typeof(bool), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string topic, bool onlineRefresh, global::System.Threading.CancellationToken cancellationToken)>, bool>
            {
                Position = 1,
                Name = "onlineRefresh",
                ParameterType = Boolean,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.onlineRefresh,
                Setter = static (ref state, value) => {
                    state.Arguments.onlineRefresh = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshTopicAsync", __BindingFlags_All, default, [typeof(string), typeof(bool), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[1],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string topic, bool onlineRefresh, global::System.Threading.CancellationToken cancellationToken)>, global::System.Threading.CancellationToken>
            {
                Position = 2,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.cancellationToken,
                Setter = static (ref state, value) => {
                    state.Arguments.cancellationToken = value;
                    state.MarkArgumentSet(2);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshTopicAsync", __BindingFlags_All, default, [typeof(string), typeof(bool), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[2],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_2_IsUpdatingProductsAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>,
            bool>
        {
            Name = "IsUpdatingProductsAsync",
            IsPublic = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Boolean,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_2,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("IsUpdatingProductsAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => new global::System.Threading.Tasks.ValueTask<bool>(target.IsUpdatingProductsAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_2() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
            {
                Position = 0,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("IsUpdatingProductsAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_3_IsUpdatingModulesAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>,
            bool>
        {
            Name = "IsUpdatingModulesAsync",
            IsPublic = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Boolean,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_3,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("IsUpdatingModulesAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => new global::System.Threading.Tasks.ValueTask<bool>(target.IsUpdatingModulesAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_3() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
            {
                Position = 0,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("IsUpdatingModulesAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_4_NotifyInstallStateChangedAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<(bool installing, global::System.Threading.CancellationToken cancellationToken)>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "NotifyInstallStateChangedAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_4,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("NotifyInstallStateChangedAsync", __BindingFlags_All, default, [typeof(bool), typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 2, 3ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.NotifyInstallStateChangedAsync(state.Arguments.installing, state.Arguments.cancellationToken)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_4() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(bool installing, global::System.Threading.CancellationToken cancellationToken)>, bool>
            {
                Position = 0,
                Name = "installing",
                ParameterType = Boolean,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.installing,
                Setter = static (ref state, value) => {
                    state.Arguments.installing = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("NotifyInstallStateChangedAsync", __BindingFlags_All, default, [typeof(bool), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(bool installing, global::System.Threading.CancellationToken cancellationToken)>, global::System.Threading.CancellationToken>
            {
                Position = 1,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.cancellationToken,
                Setter = static (ref state, value) => {
                    state.Arguments.cancellationToken = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("NotifyInstallStateChangedAsync", __BindingFlags_All, default, [typeof(bool), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[1],
            },
        ];
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_5_SetPendingRestartAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "SetPendingRestartAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_5,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("SetPendingRestartAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 1, 1ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.SetPendingRestartAsync(state.Arguments!)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_5() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
            {
                Position = 0,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments!,
                Setter = static (ref state, value) => {
                    state.Arguments = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("SetPendingRestartAsync", __BindingFlags_All, default, [typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_6_TrackOperationAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>,
            bool>
        {
            Name = "TrackOperationAsync",
            IsPublic = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Boolean,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_6,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("TrackOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 3, 7ul),
            MethodInvoker = static (ref target, ref state) => new global::System.Threading.Tasks.ValueTask<bool>(target.TrackOperationAsync(state.Arguments.credentialsId!, state.Arguments.operationId!, state.Arguments.cancellationToken)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_6() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 0,
                Name = "credentialsId",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.credentialsId,
                Setter = static (ref state, value) => {
                    state.Arguments.credentialsId = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("TrackOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 1,
                Name = "operationId",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.operationId,
                Setter = static (ref state, value) => {
                    state.Arguments.operationId = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("TrackOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[1],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, global::System.Threading.CancellationToken>
            {
                Position = 2,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.cancellationToken,
                Setter = static (ref state, value) => {
                    state.Arguments.cancellationToken = value;
                    state.MarkArgumentSet(2);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("TrackOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[2],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_7_RefreshOperationAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "RefreshOperationAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_7,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 3, 7ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.RefreshOperationAsync(state.Arguments.credentialsId!, state.Arguments.operationId!, state.Arguments.cancellationToken)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_7() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 0,
                Name = "credentialsId",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.credentialsId,
                Setter = static (ref state, value) => {
                    state.Arguments.credentialsId = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 1,
                Name = "operationId",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.operationId,
                Setter = static (ref state, value) => {
                    state.Arguments.operationId = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[1],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, string operationId, global::System.Threading.CancellationToken cancellationToken)>, global::System.Threading.CancellationToken>
            {
                Position = 2,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.cancellationToken,
                Setter = static (ref state, value) => {
                    state.Arguments.cancellationToken = value;
                    state.MarkArgumentSet(2);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("RefreshOperationAsync", __BindingFlags_All, default, [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[2],
            },
        ];
        
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IHolderRpc_8_ClearCompletedOperationsAsync() => new global::PolyType.SourceGenModel.SourceGenMethodShape<
            global::Pelsara.App.Rpc.IHolderRpc,
            global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, global::System.Threading.CancellationToken cancellationToken)>,
            global::PolyType.Abstractions.Unit>
        {
            Name = "ClearCompletedOperationsAsync",
            IsPublic = true,
            IsVoidLike = true,
            IsAsync = true,
            DeclaringType = IHolderRpc,
            ReturnType = Unit,
            ParametersFactory = __CreateMethodParameters_IHolderRpc_8,
            MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("ClearCompletedOperationsAsync", __BindingFlags_All, default, [typeof(string), typeof(global::System.Threading.CancellationToken), ], null),
            ArgumentStateConstructor = static () => new(default!, 2, 3ul),
            MethodInvoker = static (ref target, ref state) => global::PolyType.Abstractions.Unit.FromTaskAsync(target.ClearCompletedOperationsAsync(state.Arguments.credentialsId!, state.Arguments.cancellationToken)),
        };

        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IHolderRpc_8() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, global::System.Threading.CancellationToken cancellationToken)>, string>
            {
                Position = 0,
                Name = "credentialsId",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.credentialsId,
                Setter = static (ref state, value) => {
                    state.Arguments.credentialsId = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("ClearCompletedOperationsAsync", __BindingFlags_All, default, [typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string credentialsId, global::System.Threading.CancellationToken cancellationToken)>, global::System.Threading.CancellationToken>
            {
                Position = 1,
                Name = "cancellationToken",
                ParameterType = CancellationToken,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.cancellationToken,
                Setter = static (ref state, value) => {
                    state.Arguments.cancellationToken = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.IHolderRpc).GetMethod("ClearCompletedOperationsAsync", __BindingFlags_All, default, [typeof(string), typeof(global::System.Threading.CancellationToken), ], null)?.GetParameters()[1],
            },
        ];

        private static global::PolyType.SourceGenModel.SourceGenAttributeInfo[] __CreateAttributes_IHolderRpc() =>
        [
            new global::PolyType.SourceGenModel.SourceGenAttributeInfo { Attribute = new global::StreamJsonRpc.JsonRpcContractAttribute(), IsInherited = false },
        ];

        // Int64
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_Int64(global::System.Type type)
        {
            if (type != typeof(long)) return null;
            return Int64;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="long"/>.
        /// </summary>
        public global::PolyType.ITypeShape<long> Int64
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_Int64());
        }

        private global::PolyType.ITypeShape<long> __Create_Int64()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<long>();
            shape.Provider = this;
            return shape;
        }

        // String
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_String(global::System.Type type)
        {
            if (type != typeof(string)) return null;
            return String;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="string"/>.
        /// </summary>
        public global::PolyType.ITypeShape<string> String
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_String());
        }

        private global::PolyType.ITypeShape<string> __Create_String()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<string>();
            shape.Provider = this;
            return shape;
        }

        // TopicSnapshot
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_TopicSnapshot(global::System.Type type)
        {
            if (type != typeof(global::Pelsara.App.Rpc.TopicSnapshot)) return null;
            return TopicSnapshot;
        }

        /// <summary>
        /// Provides a <see cref="global::PolyType.ITypeShape"/> instance for <see cref="global::Pelsara.App.Rpc.TopicSnapshot"/>.
        /// </summary>
        public global::PolyType.ITypeShape<global::Pelsara.App.Rpc.TopicSnapshot> TopicSnapshot
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_TopicSnapshot());
        }

        private global::PolyType.ITypeShape<global::Pelsara.App.Rpc.TopicSnapshot> __Create_TopicSnapshot()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>()
            {
                PropertiesFactory = __CreateProperties_TopicSnapshot,
                ConstructorFactory = __CreateConstructor_TopicSnapshot,
                IsRecordType = true,
            };

            shape.Provider = this;
            return shape;
        }

        private global::PolyType.Abstractions.IPropertyShape[] __CreateProperties_TopicSnapshot() =>
        [
            new global::PolyType.SourceGenModel.SourceGenPropertyShape<global::Pelsara.App.Rpc.TopicSnapshot, string>
            {
                Position = 0,
                Name = "Topic",
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>)TopicSnapshot,
                PropertyType = String,
                Getter = static (ref global::Pelsara.App.Rpc.TopicSnapshot obj) => obj.Topic,
                MemberInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetProperty("Topic", __BindingFlags_Instance_All, default, typeof(string), global::System.Type.EmptyTypes, null),
                IsGetterPublic = true,
                IsGetterNonNullable = true,
            },
            new global::PolyType.SourceGenModel.SourceGenPropertyShape<global::Pelsara.App.Rpc.TopicSnapshot, global::System.Guid>
            {
                Position = 1,
                Name = "Epoch",
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>)TopicSnapshot,
                PropertyType = Guid,
                Getter = static (ref global::Pelsara.App.Rpc.TopicSnapshot obj) => obj.Epoch,
                MemberInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetProperty("Epoch", __BindingFlags_Instance_All, default, typeof(global::System.Guid), global::System.Type.EmptyTypes, null),
                IsGetterPublic = true,
                IsGetterNonNullable = true,
            },
            new global::PolyType.SourceGenModel.SourceGenPropertyShape<global::Pelsara.App.Rpc.TopicSnapshot, long>
            {
                Position = 2,
                Name = "Version",
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>)TopicSnapshot,
                PropertyType = Int64,
                Getter = static (ref global::Pelsara.App.Rpc.TopicSnapshot obj) => obj.Version,
                MemberInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetProperty("Version", __BindingFlags_Instance_All, default, typeof(long), global::System.Type.EmptyTypes, null),
                IsGetterPublic = true,
                IsGetterNonNullable = true,
            },
            new global::PolyType.SourceGenModel.SourceGenPropertyShape<global::Pelsara.App.Rpc.TopicSnapshot, string>
            {
                Position = 3,
                Name = "PayloadJson",
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>)TopicSnapshot,
                PropertyType = String,
                Getter = static (ref global::Pelsara.App.Rpc.TopicSnapshot obj) => obj.PayloadJson,
                MemberInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetProperty("PayloadJson", __BindingFlags_Instance_All, default, typeof(string), global::System.Type.EmptyTypes, null),
                IsGetterPublic = true,
            },
        ];

        private global::PolyType.Abstractions.IConstructorShape __CreateConstructor_TopicSnapshot() =>
            new global::PolyType.SourceGenModel.SourceGenConstructorShape<global::Pelsara.App.Rpc.TopicSnapshot, global::PolyType.SourceGenModel.SmallArgumentState<(string Topic, global::System.Guid Epoch, long Version, string PayloadJson)>>
            {
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Pelsara.App.Rpc.TopicSnapshot>)TopicSnapshot,
                ParametersFactory = __CreateConstructorParameters_TopicSnapshot,
                ArgumentStateConstructor = static () => new(default!, 4, __RequiredMembersMask_TopicSnapshot),
                ParameterizedConstructor = static (ref state) => new global::Pelsara.App.Rpc.TopicSnapshot(state.Arguments.Topic!, state.Arguments.Epoch, state.Arguments.Version, state.Arguments.PayloadJson!),
                MethodBaseFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetConstructor(__BindingFlags_Instance_All, default, [typeof(string), typeof(global::System.Guid), typeof(long), typeof(string), ], null),
                IsPublic = true,
            };

        private global::PolyType.Abstractions.IParameterShape[] __CreateConstructorParameters_TopicSnapshot() =>
        [
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string Topic, global::System.Guid Epoch, long Version, string PayloadJson)>, string>
            {
                Position = 0,
                Name = "Topic",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.Topic,
                Setter = static (ref state, value) => {
                    state.Arguments.Topic = value;
                    state.MarkArgumentSet(0);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetConstructor(__BindingFlags_Instance_All, default, [typeof(string), typeof(global::System.Guid), typeof(long), typeof(string), ], null)?.GetParameters()[0],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string Topic, global::System.Guid Epoch, long Version, string PayloadJson)>, global::System.Guid>
            {
                Position = 1,
                Name = "Epoch",
                ParameterType = Guid,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.Epoch,
                Setter = static (ref state, value) => {
                    state.Arguments.Epoch = value;
                    state.MarkArgumentSet(1);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetConstructor(__BindingFlags_Instance_All, default, [typeof(string), typeof(global::System.Guid), typeof(long), typeof(string), ], null)?.GetParameters()[1],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string Topic, global::System.Guid Epoch, long Version, string PayloadJson)>, long>
            {
                Position = 2,
                Name = "Version",
                ParameterType = Int64,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsNonNullable = true,
                IsPublic = true,
                Getter = static (ref state) => state.Arguments.Version,
                Setter = static (ref state, value) => {
                    state.Arguments.Version = value;
                    state.MarkArgumentSet(2);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetConstructor(__BindingFlags_Instance_All, default, [typeof(string), typeof(global::System.Guid), typeof(long), typeof(string), ], null)?.GetParameters()[2],
            },
            new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(string Topic, global::System.Guid Epoch, long Version, string PayloadJson)>, string>
            {
                Position = 3,
                Name = "PayloadJson",
                ParameterType = String,
                Kind = global::PolyType.Abstractions.ParameterKind.Parameter,
                IsRequired = true,
                IsPublic = true,
                DefaultValue = default,
                Getter = static (ref state) => state.Arguments.PayloadJson,
                Setter = static (ref state, value) => {
                    state.Arguments.PayloadJson = value;
                    state.MarkArgumentSet(3);
                },
                ReflectionInfoFactory = static () => typeof(global::Pelsara.App.Rpc.TopicSnapshot).GetConstructor(__BindingFlags_Instance_All, default, [typeof(string), typeof(global::System.Guid), typeof(long), typeof(string), ], null)?.GetParameters()[3],
            },
        ];
        
        // Unit
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private global::PolyType.ITypeShape? Create_Unit(global::System.Type type)
        {
            if (type != typeof(global::PolyType.Abstractions.Unit)) return null;
            return Unit;
        }

        public global::PolyType.ITypeShape<global::PolyType.Abstractions.Unit> Unit
        {
            get => field ?? this.__Init_Singleton(ref field, __Create_Unit());
        }

        private global::PolyType.ITypeShape<global::PolyType.Abstractions.Unit> __Create_Unit()
        {
            var shape = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::PolyType.Abstractions.Unit>() { ConstructorFactory = __CreateConstructor_Unit };
            shape.Provider = this;
            return shape;
        }

        private global::PolyType.Abstractions.IConstructorShape __CreateConstructor_Unit() =>
            new global::PolyType.SourceGenModel.SourceGenConstructorShape<global::PolyType.Abstractions.Unit, global::PolyType.SourceGenModel.EmptyArgumentState>
            {
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::PolyType.Abstractions.Unit>)Unit,
                DefaultConstructor = static () => default(global::PolyType.Abstractions.Unit),
                MethodBaseFactory = static () => typeof(global::PolyType.Abstractions.Unit).GetConstructor(__BindingFlags_Instance_All, default, global::System.Type.EmptyTypes, null),
                IsPublic = true,
            };
    }
}
