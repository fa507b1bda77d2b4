/*
 * Holds one CMS attribute as an OID string plus its raw value bytes, rejecting null for either at
 * construction.
 */
using System;

namespace Kz.BelvaTro.Cms;

public sealed class CmsAttribute
{
    public string Oid { get; private set; }
    public byte[] Value { get; private set; }

    public CmsAttribute(string oid, byte[] value)
    {
        if (oid == null) throw new ArgumentNullException(nameof(oid));
        if (value == null) throw new ArgumentNullException(nameof(value));

        Oid = oid;
        Value = value;
    }
}
