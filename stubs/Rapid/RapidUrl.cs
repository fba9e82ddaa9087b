// Stand-in for the host's RAPID language service: RAPID URLs such as "/RAPID/T_ROB1/MainModule/main".
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid
{
    /// <summary>
    /// A RAPID URL split into its parts: Parts[0] is "RAPID", then the task, the module and the
    /// routine or data name. The text form is "/" followed by the parts joined with "/". Parts are
    /// compared ignoring case.
    /// </summary>
    public sealed class RapidUrl
    {
        private readonly string[] _parts;

        public RapidUrl(string url)
        {
            _parts = (url ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public RapidUrl(params string[] parts)
        {
            _parts = parts.Where(p => !string.IsNullOrEmpty(p)).ToArray();
        }

        public IReadOnlyList<string> Parts => _parts;

        public string Url => "/" + string.Join("/", _parts);

        public bool IsValidRapidUrl => _parts.Length > 0 && string.Equals(_parts[0], "RAPID", StringComparison.OrdinalIgnoreCase);

        public string TaskName => _parts.Length > 1 ? _parts[1] : null;

        public string ModuleName => _parts.Length > 2 ? _parts[2] : null;

        public RapidUrl Append(string part)
        {
            return new RapidUrl(_parts.Concat(new[] { part }).ToArray());
        }

        public RapidUrl GetParentUrl()
        {
            return _parts.Length > 0 ? new RapidUrl(_parts.Take(_parts.Length - 1).ToArray()) : null;
        }

        public RapidUrl GetModuleUrl()
        {
            return _parts.Length > 2 ? new RapidUrl(_parts.Take(3).ToArray()) : null;
        }

        public bool StartsWith(RapidUrl prefix)
        {
            return prefix != null && prefix._parts.Length <= _parts.Length
                && prefix._parts.Select((p, i) => string.Equals(p, _parts[i], StringComparison.OrdinalIgnoreCase)).All(b => b);
        }

        public override string ToString()
        {
            return Url;
        }

        public override bool Equals(object obj)
        {
            return obj is RapidUrl other && string.Equals(Url, other.Url, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Url);
        }

        public static bool operator ==(RapidUrl a, RapidUrl b)
        {
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(RapidUrl a, RapidUrl b)
        {
            return !(a == b);
        }

        public static implicit operator string(RapidUrl url)
        {
            return url?.Url;
        }

        public static implicit operator RapidUrl(string url)
        {
            return url == null ? null : new RapidUrl(url);
        }
    }
}
