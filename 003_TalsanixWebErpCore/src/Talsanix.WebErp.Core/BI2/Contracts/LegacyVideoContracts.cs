/*
 * Data-contract shapes for the legacy video bridge: resolve and PTZ requests keyed by a device
 * key, and the playback and PTZ results returned for them. Every property has an explicit
 * camelCase DataMember name. The JSON keys therefore stay fixed even if the C# property names
 * change.
 */
using System;
using System.Runtime.Serialization;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    /// <summary>
    /// 旧系统视频解析请求。
    /// 新客户端只提交只读设备键，不能上传播放地址、设备 IP、账号口令或通道密钥。
    /// 这是为了把访问判断集中在服务端，避免前端持有共享设备凭据。
    /// </summary>
    [DataContract]
    public sealed class LegacyVideoResolveCommand
    {
        [DataMember(Name = "deviceKey")]
        public string DeviceKey { get; set; }
    }

    /// <summary>
    /// 云台动作请求。
    /// 新客户端输出 preset，不直接拼旧系统命令；服务端再映射方向和变焦。
    /// </summary>
    [DataContract]
    public sealed class LegacyVideoPtzCommand
    {
        [DataMember(Name = "deviceKey")]
        public string DeviceKey { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        /// <summary>
        /// An int with no range check here; when the key is absent from the payload, the
        /// DataContract serializer leaves it at 0.
        /// </summary>
        [DataMember(Name = "preset")]
        public int Preset { get; set; }
    }

    /// <summary>
    /// 视频播放描述。
    /// 旧项目重新解析前不会自动发起访问；解析成功后才返回可播放候选地址与边界信息。
    /// </summary>
    [DataContract]
    public sealed class LegacyVideoPlaybackDto
    {
        [DataMember(Name = "deviceKey")]
        public string DeviceKey { get; set; }

        [DataMember(Name = "provider")]
        public string Provider { get; set; }

        [DataMember(Name = "transport")]
        public string Transport { get; set; }

        [DataMember(Name = "playUrl")]
        public string PlayUrl { get; set; }

        [DataMember(Name = "posterUrl")]
        public string PosterUrl { get; set; }

        /// <summary>
        /// Only a flag reaches the client; this type has no channel or credential member.
        /// </summary>
        [DataMember(Name = "ptzEnabled")]
        public bool PtzEnabled { get; set; }
    }

    /// <summary>
    /// 云台动作响应。
    /// 保留设备键、动作和预置位用于审计，但不回传具体设备通道、地址或账号。
    /// </summary>
    [DataContract]
    public sealed class LegacyVideoPtzResultDto
    {
        [DataMember(Name = "deviceKey")]
        public string DeviceKey { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "preset")]
        public int Preset { get; set; }

        /// <summary>
        /// Reports whether the action was actually invoked, separately from echoing the request's
        /// key, action and preset.
        /// </summary>
        [DataMember(Name = "invoked")]
        public bool Invoked { get; set; }
    }
}
