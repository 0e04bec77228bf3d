/*
 * Describes one outgoing request and gives it value equality, so that two separately built
 * requests can be recognised as the same one. Equals compares the address, method, retry flag and
 * range struct, then walks both header sequences in step. GetHashCode mixes the same fields and
 * every header pair in the same order, so requests equal under Equals hash alike. Both walk
 * Headers anew on each call, so the sequence must yield the same items every time.
 */
using System;
using System.Collections.Generic;

namespace Valsafen
{
    /// <summary>
    /// What to send. Equal requests (same address, method, retry rule, range and headers in the
    /// same order) share one state and one result in WebRequestService, so the request must not
    /// be changed once it is sent.
    /// </summary>
    public sealed class WebRequestInfo : IEquatable<WebRequestInfo>
    {
        public enum MethodEnum
        {
            GET,
        }

        public string Url;
        public MethodEnum Method;
        public IEnumerable<KeyValuePair<string, string>> Headers;
        public bool SkipRetries;
        public XRGWebRequestInfo XRGWebRequestInfo;

        public bool Equals(WebRequestInfo other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // XRGWebRequestInfo is a struct, so this call never meets null and compares its flag
            // and both positions.
            if (Url != other.Url || Method != other.Method || SkipRetries != other.SkipRetries || !XRGWebRequestInfo.Equals(other.XRGWebRequestInfo))
            {
                return false;
            }
            // A null header list equals only another null list; null against an empty list is
            // unequal.
            if (Headers == null || other.Headers == null)
            {
                return Headers == null && other.Headers == null;
            }
            using IEnumerator<KeyValuePair<string, string>> a = Headers.GetEnumerator();
            using IEnumerator<KeyValuePair<string, string>> b = other.Headers.GetEnumerator();
            // The two sequences are walked pair by pair, so order counts: [(A,1),(B,2)] against
            // [(B,2),(A,1)] fails at the first pair. [(A,1)] against [(A,1),(B,2)] fails at the
            // second step, where only one sequence still has an item.
            while (true)
            {
                bool hasA = a.MoveNext();
                bool hasB = b.MoveNext();
                if (hasA != hasB)
                {
                    return false;
                }
                if (!hasA)
                {
                    return true;
                }
                // String != is ordinal and case-sensitive, so header names that differ only in
                // case make the requests unequal.
                if (a.Current.Key != b.Current.Key || a.Current.Value != b.Current.Value)
                {
                    return false;
                }
            }
        }

        public override bool Equals(object obj) => Equals(obj as WebRequestInfo);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Url);
            hash.Add(Method);
            hash.Add(SkipRetries);
            hash.Add(XRGWebRequestInfo);
            // A null header list adds nothing to the hash.
            if (Headers != null)
            {
                foreach (KeyValuePair<string, string> header in Headers)
                {
                    hash.Add(header.Key);
                    hash.Add(header.Value);
                }
            }
            return hash.ToHashCode();
        }
    }
}
