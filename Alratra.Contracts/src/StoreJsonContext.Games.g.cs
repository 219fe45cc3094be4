#nullable enable annotations

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Alratra.Contracts.Api
{
    public sealed partial class StoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Creates metadata for the <see cref="global::Alratra.Contracts.Api.GameSummaryDto"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Alratra.Contracts.Api.GameSummaryDto> GameSummaryDto => _GameSummaryDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Alratra.Contracts.Api.GameSummaryDto>)Options.GetTypeInfo(typeof(global::Alratra.Contracts.Api.GameSummaryDto));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Alratra.Contracts.Api.GameSummaryDto> Create_GameSummaryDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Alratra.Contracts.Api.GameSummaryDto>(options, out JsonTypeInfo<global::Alratra.Contracts.Api.GameSummaryDto>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Alratra.Contracts.Api.GameSummaryDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Alratra.Contracts.Api.GameSummaryDto((string?)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (string?)args[4], (string?)args[5], (string?)args[6], (string[]?)args[7], (string[]?)args[8], (string[]?)args[9], (int)args[10], (int)args[11], (string?)args[12], (long)args[13], (int)args[14], (global::System.DateTimeOffset)args[15]),
                    PropertyMetadataInitializer = _ => GameSummaryDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = GameSummaryDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Alratra.Contracts.Api.GameSummaryDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] {typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String[]), typeof(global::System.String[]), typeof(global::System.String[]), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.String), typeof(global::System.Int64), typeof(global::System.Int32), typeof(global::System.DateTimeOffset)}, null),
                    SerializeHandler = GameSummaryDtoSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Alratra.Contracts.Api.GameSummaryDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void GameDetailDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Alratra.Contracts.Api.GameDetailDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_PackageId = value.PackageId;
            if (__value_PackageId != null)
            {
                writer.WriteString(PropName_packageId, __value_PackageId);
            }

            var __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            var __value_Description = value.Description;
            if (__value_Description != null)
            {
                writer.WriteString(PropName_description, __value_Description);
            }

            var __value_DeveloperName = value.DeveloperName;
            if (__value_DeveloperName != null)
            {
                writer.WriteString(PropName_developerName, __value_DeveloperName);
            }

            var __value_DeveloperWebsite = value.DeveloperWebsite;
            if (__value_DeveloperWebsite != null)
            {
                writer.WriteString(PropName_developerWebsite, __value_DeveloperWebsite);
            }

            var __value_IconUrl = value.IconUrl;
            if (__value_IconUrl != null)
            {
                writer.WriteString(PropName_iconUrl, __value_IconUrl);
            }

            var __value_CoverUrl = value.CoverUrl;
            if (__value_CoverUrl != null)
            {
                writer.WriteString(PropName_coverUrl, __value_CoverUrl);
            }

            var __value_ScreenshotUrls = value.ScreenshotUrls;
            if (__value_ScreenshotUrls != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_screenshotUrls);
                StringArraySerializeHandler(writer, __value_ScreenshotUrls);
            }

            var __value_Categories = value.Categories;
            if (__value_Categories != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_categories);
                StringArraySerializeHandler(writer, __value_Categories);
            }

            var __value_RequiredDevices = value.RequiredDevices;
            if (__value_RequiredDevices != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_requiredDevices);
                StringArraySerializeHandler(writer, __value_RequiredDevices);
            }

            var __value_OptionalDevices = value.OptionalDevices;
            if (__value_OptionalDevices != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_optionalDevices);
                StringArraySerializeHandler(writer, __value_OptionalDevices);
            }

            writer.WriteNumber(PropName_playersMin, value.PlayersMin);
            writer.WriteNumber(PropName_playersMax, value.PlayersMax);

            var __value_Orientation = value.Orientation;
            if (__value_Orientation != null)
            {
                writer.WriteString(PropName_orientation, __value_Orientation);
            }

            var __value_AgeRating = value.AgeRating;
            if (__value_AgeRating != null)
            {
                writer.WriteString(PropName_ageRating, __value_AgeRating);
            }

            var __value_Languages = value.Languages;
            if (__value_Languages != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_languages);
                StringArraySerializeHandler(writer, __value_Languages);
            }

            var __value_CameraMode = value.CameraMode;
            if (__value_CameraMode != null)
            {
                writer.WriteString(PropName_cameraMode, __value_CameraMode);
            }

            writer.WriteNumber(PropName_downloadCount, value.DownloadCount);

            var __value_Latest = value.Latest;
            if (__value_Latest != null)
            {
                writer.WritePropertyName(PropName_latest);
                GameVersionDtoSerializeHandler(writer, __value_Latest);
            }

            var __value_Versions = value.Versions;
            if (__value_Versions != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_versions);
                IReadOnlyListGameVersionDtoSerializeHandler(writer, __value_Versions);
            }

            var __value_IntroVideoUrl = value.IntroVideoUrl;
            if (__value_IntroVideoUrl != null)
            {
                writer.WriteString(PropName_introVideoUrl, __value_IntroVideoUrl);
            }

            var __value_VideoUrls = value.VideoUrls;
            if (__value_VideoUrls != null)
            {
                writer.WritePropertyName(Alratra.Contracts.Api.StoreJsonContext.PropName_videoUrls);
                StringArraySerializeHandler(writer, __value_VideoUrls);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] GameDetailDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "PackageId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "DeveloperName",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DeveloperWebsite",
                ParameterType = typeof(global::System.String),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "IconUrl",
                ParameterType = typeof(global::System.String),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "CoverUrl",
                ParameterType = typeof(global::System.String),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ScreenshotUrls",
                ParameterType = typeof(global::System.String[]),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Categories",
                ParameterType = typeof(global::System.String[]),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RequiredDevices",
                ParameterType = typeof(global::System.String[]),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "OptionalDevices",
                ParameterType = typeof(global::System.String[]),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PlayersMin",
                ParameterType = typeof(global::System.Int32),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PlayersMax",
                ParameterType = typeof(global::System.Int32),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Orientation",
                ParameterType = typeof(global::System.String),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "AgeRating",
                ParameterType = typeof(global::System.String),
                Position = 14,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Languages",
                ParameterType = typeof(global::System.String[]),
                Position = 15,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "CameraMode",
                ParameterType = typeof(global::System.String),
                Position = 16,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "DownloadCount",
                ParameterType = typeof(global::System.Int32),
                Position = 17,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Latest",
                ParameterType = typeof(global::Alratra.Contracts.Api.GameVersionDto),
                Position = 18,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Versions",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Alratra.Contracts.Api.GameVersionDto>),
                Position = 19,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IntroVideoUrl",
                ParameterType = typeof(global::System.String),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "VideoUrls",
                ParameterType = typeof(global::System.String[]),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }
}
