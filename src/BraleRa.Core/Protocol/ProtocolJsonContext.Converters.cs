/*
 * Supplies System.Text.Json metadata and direct writers for RelaySettings, SealedSignIn,
 * SignInChallenge and SignInClientRequest. Each public JsonTypeInfo property resolves its type
 * once through Options and caches it in a backing field. The Create_ methods build object metadata
 * from three parts: the PropInit arrays, the CtorParamInit arrays and the SerializeHandler
 * writers. The SerializeHandler methods write JSON straight to a Utf8JsonWriter in a fixed
 * property order, using PropName_ fields declared elsewhere in the partial class. Deserialization
 * of the three sign-in types always goes through their constructors, because their property
 * setters throw.
 */
#nullable enable

using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace BraleRa.Core
{
    public sealed partial class ProtocolJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a RelaySettings as one JSON object with enabled first and keys second. A null
        /// instance becomes a bare JSON null, not an empty object.
        /// </summary>
        private void RelaySettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraleRa.Core.RelaySettings? value)
        {
            // Return before WriteStartObject so that a null value leaves no half-open object on
            // the writer.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_enabled, value.Enabled);
            // The list handler writes only the value, so the property name must go out first; a
            // value with no name inside an object is not valid JSON.
            writer.WritePropertyName(PropName_keys);
            ListRelayKeySerializeHandler(writer, value.Keys);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Builds the property metadata for RelaySettings: Enabled as bool and Keys as
        /// List&lt;RelayKey&gt;. Both have working getters and setters that cast the untyped
        /// instance to RelaySettings. JsonPropertyName is null, so the JSON name comes from
        /// PropertyName under the options' naming policy. That name is kept apart from the
        /// PropName_ fields the direct writer uses.
        /// </summary>
        private static JsonPropertyInfo[] RelaySettingsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.RelaySettings),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.RelaySettings)obj).Enabled,
                Setter = static (obj, value) => ((global::BraleRa.Core.RelaySettings)obj).Enabled = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.RelaySettings).GetProperty("Enabled", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo binds the description to these options, so a converter for bool
            // registered in options can still apply, since Converter is null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            JsonPropertyInfoValues<global::System.Collections.Generic.List<global::BraleRa.Core.RelayKey>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.RelaySettings),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.RelaySettings)obj).Keys,
                Setter = static (obj, value) => ((global::BraleRa.Core.RelaySettings)obj).Keys = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Keys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.RelaySettings).GetProperty("Keys", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<global::BraleRa.Core.RelayKey>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::BraleRa.Core.RelayKey>>(options, info1);
            // Keys is marked non-nullable for both reading and writing; the flags take effect only
            // when the options respect nullable annotations. Enabled needs neither flag, because
            // bool cannot be null.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Resolves through Options rather than calling Create_SealedSignIn directly, so
        /// options-level resolution and caching stay in charge. The ??= stores the result, and
        /// later reads skip the lookup. The cast holds because resolving typeof(SealedSignIn)
        /// yields a JsonTypeInfo&lt;SealedSignIn&gt;.
        /// </summary>
        public JsonTypeInfo<global::BraleRa.Core.SealedSignIn> SealedSignIn
        {
            get => _SealedSignIn ??= (JsonTypeInfo<global::BraleRa.Core.SealedSignIn>)Options.GetTypeInfo(typeof(global::BraleRa.Core.SealedSignIn));
        }

        /// <summary>
        /// Produces SealedSignIn metadata. If the options supply a custom converter for the type,
        /// that path's typeInfo is used unchanged. Otherwise object metadata is built around the
        /// five-argument constructor. In both cases this context is recorded as the originating
        /// resolver.
        /// </summary>
        private JsonTypeInfo<global::BraleRa.Core.SealedSignIn> Create_SealedSignIn(JsonSerializerOptions options)
        {
            // When this returns true, the object metadata below is skipped entirely, and neither
            // the constructor nor SealedSignInSerializeHandler is used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraleRa.Core.SealedSignIn>(options, out JsonTypeInfo<global::BraleRa.Core.SealedSignIn> typeInfo))
            {
                // ObjectCreator is null because there is no parameterless path. During
                // deserialization the matched values are gathered into args by constructor
                // position, and then the constructor is called once.
                JsonObjectInfoValues<global::BraleRa.Core.SealedSignIn> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraleRa.Core.SealedSignIn((string)args[0], (byte[])args[1], (byte[])args[2], (byte[])args[3], (byte[])args[4]),
                    PropertyMetadataInitializer = _ => SealedSignInPropInit(options),
                    ConstructorParameterMetadataInitializer = SealedSignInCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(string), typeof(byte[]), typeof(byte[]), typeof(byte[]), typeof(byte[]) }, modifiers: null),
                    SerializeHandler = SealedSignInSerializeHandler,
                };

                typeInfo = JsonMetadataServices.CreateObjectInfo<global::BraleRa.Core.SealedSignIn>(options, objectInfo);
                // Null NumberHandling leaves number handling to the options; none of these
                // properties is numeric in any case.
                typeInfo.NumberHandling = null;
            }

            // Set outside the if, so a typeInfo from a custom converter is also tagged with this
            // context.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// Describes the five SealedSignIn properties in constructor order: ChallengeId, PublicKey,
        /// Nonce, Tag and Data. Each property can be read, but each setter throws, so values can
        /// only arrive through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] SealedSignInPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SealedSignIn),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SealedSignIn)obj).ChallengeId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChallengeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetProperty("ChallengeId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // ChallengeId is declared non-nullable; with nullable annotations respected, a null
            // read or written here is rejected.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<byte[]> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SealedSignIn),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SealedSignIn)obj).PublicKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PublicKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetProperty("PublicKey", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // byte[] with no custom converter uses the built-in array converter, which reads and
            // writes Base64 text, matching WriteBase64String in the direct writer.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<byte[]> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SealedSignIn),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SealedSignIn)obj).Nonce,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nonce",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetProperty("Nonce", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Nonce follows the same byte[] rules as PublicKey: Base64 in JSON, non-nullable, and
            // set only through constructor position 2.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<byte[]> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SealedSignIn),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SealedSignIn)obj).Tag,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tag",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetProperty("Tag", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Tag is constructor position 3; its throwing setter means a Tag in JSON is useful
            // only if the constructor parameter picks it up.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            JsonPropertyInfoValues<byte[]> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SealedSignIn),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SealedSignIn)obj).Data,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SealedSignIn).GetProperty("Data", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Data is the last entry, index 4, matching the last constructor argument; the array
            // length of 5 must match the count of entries filled.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes SealedSignIn with challengeId as a plain string, followed by the four byte arrays
        /// as Base64 strings. For example, a PublicKey of {1, 2, 3} is written as "AQID".
        /// </summary>
        private void SealedSignInSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraleRa.Core.SealedSignIn? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null ChallengeId is written as a JSON null for this property.
            writer.WriteString(PropName_challengeId, value.ChallengeId);
            // The byte[] converts implicitly to a ReadOnlySpan<byte>. A null array converts to an
            // empty span, so it is written as an empty string, not as null.
            writer.WriteBase64String(PropName_publicKey, value.PublicKey);
            writer.WriteBase64String(PropName_nonce, value.Nonce);
            writer.WriteBase64String(PropName_tag, value.Tag);
            writer.WriteBase64String(PropName_data, value.Data);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Constructor parameter metadata that routes JSON properties into args. Each Name matches
        /// a property name, and each Position matches the index cast in
        /// ObjectWithParameterizedConstructorCreator. No parameter declares a default value. Unless
        /// the options require constructor parameters, a missing property therefore arrives as
        /// null.
        /// </summary>
        private static JsonParameterInfoValues[] SealedSignInCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Position 0 pairs with the (string)args[0] cast; changing the order here without
                // changing the creator lambda would mis-cast the arguments.
                Name = "ChallengeId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "PublicKey",
                ParameterType = typeof(byte[]),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Nonce",
                ParameterType = typeof(byte[]),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Tag",
                ParameterType = typeof(byte[]),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Data",
                ParameterType = typeof(byte[]),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };

        /// <summary>
        /// Lazily resolved and cached SignInChallenge metadata, following the same ??= pattern as
        /// SealedSignIn.
        /// </summary>
        public JsonTypeInfo<global::BraleRa.Core.SignInChallenge> SignInChallenge
        {
            get => _SignInChallenge ??= (JsonTypeInfo<global::BraleRa.Core.SignInChallenge>)Options.GetTypeInfo(typeof(global::BraleRa.Core.SignInChallenge));
        }

        /// <summary>
        /// Same steps as Create_SealedSignIn, but for a two-argument constructor taking an id
        /// string and a public key byte array.
        /// </summary>
        private JsonTypeInfo<global::BraleRa.Core.SignInChallenge> Create_SignInChallenge(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraleRa.Core.SignInChallenge>(options, out JsonTypeInfo<global::BraleRa.Core.SignInChallenge> typeInfo))
            {
                JsonObjectInfoValues<global::BraleRa.Core.SignInChallenge> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraleRa.Core.SignInChallenge((string)args[0], (byte[])args[1]),
                    PropertyMetadataInitializer = _ => SignInChallengePropInit(options),
                    ConstructorParameterMetadataInitializer = SignInChallengeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraleRa.Core.SignInChallenge).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(string), typeof(byte[]) }, modifiers: null),
                    SerializeHandler = SignInChallengeSerializeHandler,
                };

                typeInfo = JsonMetadataServices.CreateObjectInfo<global::BraleRa.Core.SignInChallenge>(options, objectInfo);
                // Null NumberHandling defers to the options.
                typeInfo.NumberHandling = null;
            }

            // Tagging happens on both branches, so custom-converter metadata also reports this
            // context.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// Two read-only entries, Id and PublicKey, in the same order as the constructor
        /// parameters. Both are non-nullable, and both have throwing setters.
        /// </summary>
        private static JsonPropertyInfo[] SignInChallengePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SignInChallenge),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SignInChallenge)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SignInChallenge).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<byte[]> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SignInChallenge),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SignInChallenge)obj).PublicKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PublicKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SignInChallenge).GetProperty("PublicKey", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // PublicKey is a byte[] and so travels as Base64, as in SealedSignIn.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes SignInChallenge as id then publicKey, with the key as Base64. A null instance
        /// becomes a JSON null.
        /// </summary>
        private void SignInChallengeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraleRa.Core.SignInChallenge? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null Id becomes JSON null under this property name. A null PublicKey on the next
            // line becomes an empty string, through the implicit span conversion.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteBase64String(PropName_publicKey, value.PublicKey);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Maps Id to position 0 and PublicKey to position 1, matching the casts in the creator
        /// lambda of Create_SignInChallenge.
        /// </summary>
        private static JsonParameterInfoValues[] SignInChallengeCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "PublicKey",
                ParameterType = typeof(byte[]),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };

        /// <summary>
        /// Cached SignInClientRequest metadata; the first read resolves it through Options, and
        /// later reads return the stored field.
        /// </summary>
        public JsonTypeInfo<global::BraleRa.Core.SignInClientRequest> SignInClientRequest
        {
            get => _SignInClientRequest ??= (JsonTypeInfo<global::BraleRa.Core.SignInClientRequest>)Options.GetTypeInfo(typeof(global::BraleRa.Core.SignInClientRequest));
        }

        /// <summary>
        /// Builds metadata for SignInClientRequest, whose only constructor argument, ClientId, is
        /// taken from args[0].
        /// </summary>
        private JsonTypeInfo<global::BraleRa.Core.SignInClientRequest> Create_SignInClientRequest(JsonSerializerOptions options)
        {
            // As with the other types, a custom converter found in the options replaces the object
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraleRa.Core.SignInClientRequest>(options, out JsonTypeInfo<global::BraleRa.Core.SignInClientRequest> typeInfo))
            {
                JsonObjectInfoValues<global::BraleRa.Core.SignInClientRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraleRa.Core.SignInClientRequest((string)args[0]),
                    PropertyMetadataInitializer = _ => SignInClientRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = SignInClientRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraleRa.Core.SignInClientRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(string) }, modifiers: null),
                    SerializeHandler = SignInClientRequestSerializeHandler,
                };

                // The resulting typeInfo needs SignInClientRequestPropInit and
                // SignInClientRequestCtorParamInit to agree on ClientId at position 0.
                typeInfo = JsonMetadataServices.CreateObjectInfo<global::BraleRa.Core.SignInClientRequest>(options, objectInfo);
                typeInfo.NumberHandling = null;
            }

            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
        /// <summary>
        /// Single-entry metadata for ClientId. The array length of 1 must match the one entry
        /// filled before it is returned.
        /// </summary>
        private static JsonPropertyInfo[] SignInClientRequestPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraleRa.Core.SignInClientRequest),
                Converter = null,
                Getter = static obj => ((global::BraleRa.Core.SignInClientRequest)obj).ClientId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraleRa.Core.SignInClientRequest).GetProperty("ClientId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // ClientId is non-nullable for both get and set, so a null is rejected when the
            // options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }
    }
}
