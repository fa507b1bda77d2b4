/*
 * Collects CMS attributes in insertion order and turns each accepted value into the bytes stored
 * in a CmsAttribute. Add chooses by OID: contentType is discarded, signingTime must be a DateTime
 * and is stored DER-encoded, some binary attributes must arrive as byte arrays, and any other OID
 * accepts a byte array or a string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1.Cms;

namespace Kz.BelvaTro.Cms;

public sealed class CmsAttributeSet
{
    private readonly List<CmsAttribute> _attributes;

    public CmsAttributeSet()
    {
        _attributes = new List<CmsAttribute>();
    }

    public IReadOnlyList<CmsAttribute> Attributes => _attributes;

    public void Add(string oid, object value)
    {
        // An empty OID is also reported as ArgumentNullException.
        if (String.IsNullOrEmpty(oid))
            throw new ArgumentNullException(nameof(oid));

        // 1) ContentType
        if (oid == CmsAttributes.ContentType.Id)
        {
             return; // <-- внешний cms будет генерировать runtime
        }

        // 2) SigningTime (UTCTime)
        else if (oid == CmsAttributes.SigningTime.Id)
        {
            DateTime time;
            if (value is DateTime dt)
                time = dt;
            else
                throw new ArgumentException("SigningTime должен быть DateTime");

            // Storing DER bytes lets the converter in GostCMS parse this value back with
            // Asn1Object.FromByteArray.
            byte[] der = EncodeTime(time);
            _attributes.Add(new CmsAttribute(oid, der));
        }

        // 3) бинарные значения: MessageDigest, ContentType, ContentHint, CmsAlgorithmProtect
        else if (oid == CmsAttributes.MessageDigest.Id
              || oid == CmsAttributes.ContentType.Id
              || oid == CmsAttributes.ContentHint.Id
              || oid == CmsAttributes.CmsAlgorithmProtect.Id)
        {
            // The array is stored as given without inspection; the converter later parses each
            // value as a single DER object, so it must hold one complete DER encoding.
            if (!(value is byte[] b))
                throw new ArgumentException(oid + " должен быть byte[]");
            _attributes.Add(new CmsAttribute(oid, b));
        }

        // 4) остальные атрибуты
        else
        {
            byte[] raw = value switch
            {
                byte[] b => b,
                string s => System.Text.Encoding.UTF8.GetBytes(s),
                _ => throw new ArgumentException("Неизвестный OID " + oid)
            };
            _attributes.Add(new CmsAttribute(oid, raw));
        }
    }

    private static byte[] EncodeTime(DateTime dt)
    {
        var timeObj = new Time(dt);
        var asn1 = timeObj.ToAsn1Object();
        return asn1.GetDerEncoded();
    }
}
