using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;
using Kz.BelvaTro.CPWrapper;
using Kz.BelvaTro.Crypto;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using System.Diagnostics;
using Kz.BelvaTro.Crypto.Signers;
using IDigest = Org.BouncyCastle.Crypto.IDigest;

namespace Kz.BelvaTro.Xml {
    public class XmlSigned
    {
        /// <summary>
        /// URI of the first Reference found by CheckReference; VerifySignedInfo writes it back into
        /// the rebuilt Reference element.
        /// </summary>
        private string signed_tag;

        /// <summary>
        /// Static, so every instance and thread shares it. Nothing in this class clears it, so
        /// after a successful call it may still hold an earlier message.
        /// </summary>
        public static string lastError;
        /// <summary>
        /// Set to 300 only on the key-based SignXmlFile path; the other public methods leave it as
        /// it was.
        /// </summary>
        public static int codeError;

        internal string signedInfo;
        internal string hashRead;

        /// <summary>
        /// Filled by verification from the certificate subject.
        /// </summary>
        public string SignerName { get; internal set; }
        /// <summary>
        /// Filled only by the key-based SignXmlFile overload; the stream and file overloads write
        /// to their output instead.
        /// </summary>
        public string outputSignatureString { get; internal set; }
        public byte[] outputSignatureBytes { get; internal set; }

        /// <summary>
        /// These strings are compared for exact equality against SignatureMethod when verifying, so
        /// signing and verification must use the same values.
        /// </summary>
        internal string digestStribog256 = "http://www.w3.org/2001/04/xmldsig-more#gostr34112012-256";
        internal string digestStribog512 = "urn:ietf:params:xml:ns:pkigovkz:xmlsec:algorithms:gostr34112015-512";
        internal string signGost_256 = "http://www.w3.org/2001/04/xmldsig-more#gostr34102012-gostr34112012-256";
        internal string signGost_512 = "urn:ietf:params:xml:ns:pkigovkz:xmlsec:algorithms:gostr34102015-gostr34112015-512";

        public XmlSigned()
        {
            signed_tag = "";
        }

        /// <summary>
        /// Signs with a key already in hand. Errors are not thrown: codeError becomes 300 and the
        /// message goes to lastError. The signed document is returned through outputSignatureString
        /// and outputSignatureBytes.
        /// </summary>
        public void SignXmlFile(Stream InStream, AsymmetricKeyParameter privateUserKey, byte[] userCertificate)
        {
            try
            {
                SignXmlFileMainWithKey(InStream, privateUserKey, userCertificate);
            }
            catch (Exception ex)
            {
                codeError = 300;
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Writes the elapsed time since the stopwatch started to the console.
        /// </summary>
        private void Step(string name, Stopwatch sw)
        {
            Console.WriteLine($"[STEP] {name} — {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Whole-document (URI="") signing with step timing. The SignedInfo text produced here must
        /// match SignXmlFileMain exactly.
        /// </summary>
        private void SignXmlFileMainWithKey(Stream FileStream_, AsymmetricKeyParameter privKey, byte[] userCertificate)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                Step("Start", sw);

                XmlDocument xmlDocument = new XmlDocument();
                // The using block disposes the caller's stream once signing ends or fails.
                using (FileStream_)
                {
                    xmlDocument.Load(FileStream_);

                    string tag = "";
                    XmlAttributeCollection attributeCollection1 = xmlDocument.DocumentElement.Attributes;
                    // One slot per root attribute plus one for xmlns:ds. Unfilled slots stay null
                    // and MyStringComparer sorts them to the front.
                    string[] stringArray = new string[attributeCollection1.Count + 1];
                    int num = 0;
                    foreach (XmlAttribute xmlAttribute in attributeCollection1)
                    {
                        // Declarations already bound to the dsig namespace are skipped, so the
                        // xmlns:ds entry added next is not listed twice.
                        if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) == "xmlns" && xmlAttribute.Value != "http://www.w3.org/2000/09/xmldsig#")
                        {
                            stringArray[num] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                            ++num;
                        }
                    }
                    tag = "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"";
                    stringArray[num] = tag;
                    IComparer comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                    System.Array.Sort(stringArray, comparer);
                    // Canonical XML puts the default namespace declaration before prefixed ones.
                    // If the culture sort left the xmlns="…" entry last, it is moved to index 0
                    // and the rest shift right by one.
                    if (stringArray[stringArray.Length - 1].Substring(0, 6) == "xmlns=")
                    {
                        string[] stringArray2 = new string[stringArray.Length];
                        stringArray2[0] = stringArray[stringArray.Length - 1];
                        System.Array.Copy(stringArray, 0, stringArray2, 1, stringArray.Length - 1);
                        System.Array.Copy(stringArray2, stringArray, stringArray2.Length);
                    }
                    if (attributeCollection1.Count > 0)
                    {
                        string[] stringArray2 = new string[attributeCollection1.Count + 1];
                        int j = 1;
                        foreach (XmlAttribute xmlAttribute in xmlDocument.DocumentElement.Attributes)
                        {
                            // Attribute names shorter than five characters, and names starting
                            // with "xsi", are not collected.
                            if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) != "xmlns" && xmlAttribute.Name.Substring(0, 3) != "xsi")
                            {
                                stringArray2[j] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                                ++j;
                            }
                        }
                        comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                        System.Array.Sort(stringArray2, comparer);
                        for (int index = 0, i = 0; index < stringArray.Length; ++index, ++i)
                        {
                            if (stringArray[index] == null)
                            {
                                stringArray[index] = stringArray2[i];
                            }
                        }
                    }
                    else
                    {
                        stringArray = new string[1];
                        stringArray[0] = tag;
                    }

                    // Only entries starting with "xmlns" reach canNmsp. Each gets a leading space
                    // so the list can follow "<ds:SignedInfo" directly. For a root declaring
                    // xmlns="A", the result starts " xmlns=\"A\"" once that entry has been moved
                    // first.
                    string canNmsp = null;
                    for (int index = 0; index < stringArray.Length; ++index)
                    {
                        if (stringArray[index] != null && stringArray[index].Substring(0, 5) == "xmlns")
                        {
                            canNmsp = canNmsp + " " + stringArray[index];
                        }
                    }
                    if (string.IsNullOrEmpty(canNmsp))
                    {
                        canNmsp = "";
                    }

                    // false leaves comments out of the canonical form. The digest is taken before
                    // the Signature element exists, so a verifier applying the enveloped-signature
                    // transform can reach the same bytes.
                    XmlDsigC14NTransform c14ntr = new XmlDsigC14NTransform(false);
                    Type[] outputTypes = c14ntr.OutputTypes;
                    string canonicalXml = "";
                    c14ntr.LoadInput(xmlDocument);
                    for (int index = 0; index < outputTypes.Length; ++index)
                    {
                        if (outputTypes[index] == typeof(Stream))
                        {
                            try
                            {
                                MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                                StreamReader streamReader = new StreamReader(memoryStream, new UTF8Encoding());
                                canonicalXml = streamReader.ReadToEnd();
                                memoryStream.Close();
                                streamReader.Close();
                                break;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Unexpected exception caught: " + ex.ToString());
                                break;
                            }
                        }
                        else
                            c14ntr.GetOutput();
                    }
                    string replace = "&#xD;";
                    // Canonical XML writes a carriage return in text as "&#xD;". Removing those
                    // references means the digest covers the text with carriage returns dropped.
                    canonicalXml = canonicalXml.Replace(replace, "");
                    byte[] bytes1 = new UTF8Encoding().GetBytes(canonicalXml);

                    uint signType = CpTumar.CALG_TGR3411;
                    IDigest digest1;
                    string digestMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34311";
                    string digestMethod = "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34311\"></ds:DigestMethod>";
                    string signatureMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311";
                    string signatureMethod = "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311\"></ds:SignatureMethod>";

                    Step("select dig alg", sw);
                    // Algid picks one consistent set: the digest class, the signType passed to the
                    // signer, and the two algorithm URIs written into SignedInfo. Algid 10826
                    // gives STRIBOGDigest(32) and ECGostSign2015_512 gives STRIBOGDigest(64). Any
                    // other value keeps the defaults set above.
                    if (privKey.Algid == 10826)
                    {
                        signType = CpTumar.CALG_TSTRIBOG32;
                        digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                        digestMethodAlgorithm = digestStribog256;
                        digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog256 + "\"></ds:DigestMethod>";
                        signatureMethodAlgorithm = signGost_256;
                        signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_256 + "\"></ds:SignatureMethod>";
                    }
                    else if (privKey.Algid == CpTumar.ECGostSign2015_512)
                    {
                        signType = CpTumar.CALG_TSTRIBOG64;
                        digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                        digestMethodAlgorithm = digestStribog512;
                        digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog512 + "\"></ds:DigestMethod>";
                        signatureMethodAlgorithm = signGost_512;
                        signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_512 + "\"></ds:SignatureMethod>";
                    }
                    else
                    {
                        digest1 = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                    }
                    Step("select dig alg end/ start calc dig", sw);
                    digest1.BlockUpdate(bytes1, 0, bytes1.Length);
                    byte[] digestValue = new byte[digest1.GetDigestSize()];
                    digest1.DoFinal(digestValue, 0);
                    Step("calc dig done", sw);
                    SignedInfo signedInfo = new SignedInfo();
                    StringBuilder stringBuilder1 = new StringBuilder();
                    // The signature covers this string, not the DOM nodes added later. Its bytes
                    // have to equal what a verifier gets by canonicalizing the appended
                    // SignedInfo. That makes element order, attribute text, the namespace list in
                    // canNmsp and the "<x></x>" empty-element form all significant. A change here
                    // has to be matched in the DOM built below and in the template in
                    // VerifySignedInfo.
                    stringBuilder1.Append("<ds:SignedInfo").Append(canNmsp).Append(">");
                    stringBuilder1.Append("<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></ds:CanonicalizationMethod>");
                    stringBuilder1.Append(signatureMethod);
                    stringBuilder1.Append("<ds:Reference URI=\"\">");
                    stringBuilder1.Append("<ds:Transforms>");
                    stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"></ds:Transform>");
                    stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments\"></ds:Transform>");
                    stringBuilder1.Append("</ds:Transforms>");
                    stringBuilder1.Append(digestMethod);
                    stringBuilder1.Append("<ds:DigestValue>");
                    byte[] bytes2 = Base64.Encode(digestValue);
                    stringBuilder1.Append(Encoding.UTF8.GetString(bytes2));
                    stringBuilder1.Append("</ds:DigestValue>");
                    stringBuilder1.Append("</ds:Reference></ds:SignedInfo>");
                    byte[] bytes3 = Encoding.UTF8.GetBytes(stringBuilder1.ToString());
                    stringBuilder1 = null;
                    Step("reset dig ", sw);
                    // The same digest object is reset and reused, so SignedInfo is hashed with the
                    // algorithm its own SignatureMethod names. The signer receives this digest,
                    // not the SignedInfo bytes.
                    digest1.Reset();
                    digest1.BlockUpdate(bytes3, 0, bytes3.Length);
                    byte[] signedInfoDigest = new byte[digest1.GetDigestSize()];
                    digest1.DoFinal(signedInfoDigest, 0);
                    Step("2 dig done", sw);
                    digest1.Dispose();
                    Step("dispose dig done", sw);

                    if (privKey == null)
                    {
                        throw new Exception("Error get keys");
                    }
                    Step("create sign", sw);
                    ECGost3410Signer signer = new ECGost3410Signer();
                    signer.Init(true, privKey.url);
                    Step("init sign", sw);
                    // signType has to match the digest length chosen above.
                    byte[] signatureValue = signer.GenerateSignature(signedInfoDigest, signType);
                    Step("gen sign", sw);
                    Step("create xml struct", sw);
                    using (MemoryStream xmlSignedStream = new MemoryStream())
                    {
                        // new UTF8Encoding() carries no byte-order mark, so none is written to the
                        // output.
                        var xtw = new XmlTextWriter(xmlSignedStream, new UTF8Encoding());

                        XmlElement docElem = xmlDocument.DocumentElement;
                        XmlNode node1 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Signature", "http://www.w3.org/2000/09/xmldsig#");
                        // The Signature goes under the document's last child. That child is the
                        // root element only when no comment or processing instruction follows the
                        // root.
                        xmlDocument.LastChild.AppendChild(node1);
                        XmlNode node2 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignedInfo", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute1 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute1.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node2.Attributes.Append(attribute1);
                        node1.AppendChild(node2);
                        XmlNode node3 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute2 = xmlDocument.CreateAttribute("Algorithm");
                        attribute2.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                        node3.Attributes.Append(attribute2);
                        XmlAttribute attribute3 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute3.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node3.Attributes.Append(attribute3);
                        XmlNode node4 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignatureMethod", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute4 = xmlDocument.CreateAttribute("Algorithm");
                        attribute4.Value = signatureMethodAlgorithm;
                        node4.Attributes.Append(attribute4);
                        XmlAttribute attribute5 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute5.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node4.Attributes.Append(attribute5);
                        XmlNode node5 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Reference", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute6 = xmlDocument.CreateAttribute("URI");
                        attribute6.Value = "";
                        node5.Attributes.Append(attribute6);
                        XmlAttribute attribute7 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute7.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node5.Attributes.Append(attribute7);
                        XmlNode node6 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transforms", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute8 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute8.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node6.Attributes.Append(attribute8);
                        XmlNode node7 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute9 = xmlDocument.CreateAttribute("Algorithm");
                        attribute9.Value = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
                        node7.Attributes.Append(attribute9);
                        XmlAttribute attribute10 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute10.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node7.Attributes.Append(attribute10);
                        XmlNode node8 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute11 = xmlDocument.CreateAttribute("Algorithm");
                        attribute11.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments";
                        node8.Attributes.Append(attribute11);
                        XmlAttribute attribute12 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute12.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node8.Attributes.Append(attribute12);
                        node6.AppendChild(node7);
                        node6.AppendChild(node8);
                        node5.AppendChild(node6);
                        XmlNode node9 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute13 = xmlDocument.CreateAttribute("Algorithm");
                        attribute13.Value = digestMethodAlgorithm;
                        node9.Attributes.Append(attribute13);
                        XmlAttribute attribute14 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute14.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node9.Attributes.Append(attribute14);
                        node5.AppendChild(node9);
                        XmlNode node10 = xmlDocument.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute15 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute15.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node10.Attributes.Append(attribute15);
                        // Same Base64 text as in the hashed SignedInfo string; both come from
                        // digestValue.
                        byte[] bytes5 = Base64.Encode(digestValue);
                        string @string1 = Encoding.UTF8.GetString(bytes5);
                        XmlText xmlText1 = xmlDocument.CreateTextNode("");
                        xmlText1.AppendData(@string1);
                        node10.AppendChild(xmlText1);
                        node5.AppendChild(node10);
                        // Children are attached only now, in the order CanonicalizationMethod,
                        // SignatureMethod, Reference. This order has to match the SignedInfo
                        // string that was hashed.
                        node2.AppendChild(node3);
                        node2.AppendChild(node4);
                        node2.AppendChild(node5);
                        XmlNode node11 = xmlDocument.CreateElement("ds", "SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute16 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute16.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node11.Attributes.Append(attribute16);
                        byte[] bytes6 = Base64.Encode(signatureValue);
                        string @string2 = Encoding.UTF8.GetString(bytes6);
                        XmlText xmlText2 = xmlDocument.CreateTextNode("");
                        xmlText2.AppendData(@string2);
                        node11.AppendChild(xmlText2);
                        node1.AppendChild(node11);
                        XmlNode node12 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute17 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute17.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node12.Attributes.Append(attribute17);
                        node1.AppendChild(node12);
                        XmlNode node13 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Data", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute18 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute18.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node13.Attributes.Append(attribute18);
                        node12.AppendChild(node13);
                        XmlNode node14 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
                        XmlAttribute attribute19 = xmlDocument.CreateAttribute("xmlns:ds");
                        attribute19.Value = "http://www.w3.org/2000/09/xmldsig#";
                        node14.Attributes.Append(attribute19);
                        string @string3 = Encoding.UTF8.GetString(Base64.Encode(userCertificate));
                        XmlText xmlText3 = xmlDocument.CreateTextNode("");
                        xmlText3.AppendData(@string3);
                        node14.AppendChild(xmlText3);
                        node13.AppendChild(node14);
                        xmlDocument.Save(xtw);
                        
                        // The result is read back from position 0 of the writer's MemoryStream.
                        // Disposing the reader also closes that stream.
                        using (StreamReader sr = new StreamReader(xtw.BaseStream, Encoding.UTF8))
                        {
                            xtw.BaseStream.Seek(0, SeekOrigin.Begin);
                            outputSignatureString = sr.ReadToEnd();
                        }
                        outputSignatureBytes = System.Text.Encoding.UTF8.GetBytes(outputSignatureString);

                        xtw.Close();
                        xtw = null;
                    }

                    xmlDocument = null;
                    GC.Collect();
                }
            }
            catch (Exception ex)
            {
                codeError = 300;
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Loads keys from a container stream. Length is read, so the stream must be seekable;
        /// reading starts at the current position. Errors go only to lastError, and codeError is
        /// not touched.
        /// </summary>
        public void SignXmlFile(Stream InStream, Stream SignedStream, Stream pkcs12_stream, string pass_key)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;                
                byte[] inData = new byte[pkcs12_stream.Length];
                while (pkcs12_stream.Read(inData, 0, inData.Length) > 0) ;

                TumarProfile profile = new TumarProfile(inData, true, pass_key);
                byte[] cert = null;
                // The first key with keySpec 2 is used. Its certificate comes from the same entry,
                // so the embedded certificate belongs to the signing key.
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                // With no matching key, lastError holds "Error get keys" and nothing is written.
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                // SignXmlFileMain catches its own exceptions, so only key-loading errors reach the
                // catch below.
                SignXmlFileMain(InStream, SignedStream, privKey, cert);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }
        /// <summary>
        /// The output file is created or truncated when the writer is constructed, so it exists
        /// even if signing fails afterwards.
        /// </summary>
        public void SignXmlFile(string FileName, string SignedFileName, string KeyFile, string pass_key)
        {
            try
            {
                TumarProfile profile = new TumarProfile(KeyFile, pass_key, 0);

                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                // Only BaseStream is passed on, so these readers' encodings don't affect the
                // bytes; the XmlTextWriter inside sets the output encoding.
                StreamReader srdr = new StreamReader(FileName, new UTF8Encoding());
                StreamWriter swtr = new StreamWriter(SignedFileName, false, new UTF8Encoding());
                SignXmlFileMain(srdr.BaseStream, swtr.BaseStream, privKey, cert);

                srdr.Close();
                swtr.Close();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        public void SignXmlFile(string FileName, string SignedFileName, TumarProfile profile)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                StreamReader srdr = new StreamReader(FileName, new UTF8Encoding());
                StreamWriter swtr = new StreamWriter(SignedFileName, false, new UTF8Encoding());
                SignXmlFileMain(srdr.BaseStream, swtr.BaseStream, privKey, cert);

                srdr.Close();
                swtr.Close();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Neither stream is closed here or in SignXmlFileMain; the caller keeps ownership of both.
        /// </summary>
        public void SignXmlFile(Stream InStream, Stream OutStream, TumarProfile profile)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                SignXmlFileMain(InStream, OutStream, privKey, cert);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Signs one element found by its "id" attribute; see SignXmlAttributeMain.
        /// </summary>
        public void SignXmlAttribute(Stream FileStream_, Stream SignedStream, string ElementName, Stream pkcs12_stream, string pass_key)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] inData = new byte[pkcs12_stream.Length];
                while (pkcs12_stream.Read(inData, 0, inData.Length) > 0) ;
                TumarProfile profile = new TumarProfile(inData, true, pass_key);
                byte[] cert = null;
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                SignXmlAttributeMain(FileStream_, SignedStream, ElementName, privKey, cert);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        public void SignXmlAttribute(string FileName, string SignedFileName, string ElementName, string KeyFile, string pass_key)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                TumarProfile profile = new TumarProfile(KeyFile, pass_key, 0);
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                StreamReader srdr = new StreamReader(FileName, new UTF8Encoding());
                StreamWriter swtr = new StreamWriter(SignedFileName, false, new UTF8Encoding());
                SignXmlAttributeMain(srdr.BaseStream, swtr.BaseStream, ElementName, privKey, cert);

                srdr.Close();
                swtr.Close();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        public void SignXmlAttribute(string FileName, string SignedFileName, string ElementName, TumarProfile profile)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                StreamReader srdr = new StreamReader(FileName, new UTF8Encoding());
                StreamWriter swtr = new StreamWriter(SignedFileName, false, new UTF8Encoding());
                SignXmlAttributeMain(srdr.BaseStream, swtr.BaseStream, ElementName, privKey, cert);

                srdr.Close();
                swtr.Close();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        public void SignXmlAttribute(Stream FileStream_, Stream SignedStream, string ElementName, TumarProfile profile)
        {
            try
            {
                AsymmetricKeyParameter privKey = null;
                byte[] cert = null;
                for (int i = 0; i < profile.key_count; i++)
                {
                    if (profile.keys[i].keySpec == 2)
                    {
                        privKey = profile.keys[i].Private;
                        cert = profile.keys[i].user_certificate;
                        break;
                    }
                }
                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }

                SignXmlAttributeMain(FileStream_, SignedStream, ElementName, privKey, cert);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Returns false on any failure, with the reason in lastError. The stream is read several
        /// times from the start, so it must be seekable.
        /// </summary>
        public bool VerifyXmlFile(Stream SignedStream)
        {
            return VerifyXmlFileMain(SignedStream);
        }

        /// <summary>
        /// The using declaration closes the file when the method returns.
        /// </summary>
        public bool VerifyXmlFile(string SignedFileName)
        {
            using StreamReader xmlStream = new StreamReader(SignedFileName, new UTF8Encoding());
            return VerifyXmlFileMain(xmlStream.BaseStream);
        }

        private bool VerifyXmlString(string xmlString)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);

            return true;
        }

        /// <summary>
        /// Whole-document (URI="") signing into SignedStream, following the same steps as
        /// SignXmlFileMainWithKey. Exceptions end up only in lastError, and neither stream is
        /// closed.
        /// </summary>
        private void SignXmlFileMain(Stream FileStream, Stream SignedStream, AsymmetricKeyParameter privKey, byte[] cert_b)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(FileStream);

                string tag = "";
                XmlAttributeCollection attributeCollection1 = xmlDocument.DocumentElement.Attributes;
                string[] stringArray = new string[attributeCollection1.Count + 1];
                int num = 0;
                foreach (XmlAttribute xmlAttribute in attributeCollection1)
                {
                    if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) == "xmlns" && xmlAttribute.Value != "http://www.w3.org/2000/09/xmldsig#")
                    {
                        stringArray[num] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                        ++num;
                    }
                }
                tag = "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"";
                stringArray[num] = tag;
                IComparer comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                System.Array.Sort(stringArray, comparer);
                if (stringArray[stringArray.Length - 1].Substring(0, 6) == "xmlns=")
                {
                    string[] stringArray2 = new string[stringArray.Length];
                    stringArray2[0] = stringArray[stringArray.Length - 1];
                    System.Array.Copy(stringArray, 0, stringArray2, 1, stringArray.Length - 1);
                    System.Array.Copy(stringArray2, stringArray, stringArray2.Length);
                }
                if (attributeCollection1.Count > 0)
                {
                    string[] stringArray2 = new string[attributeCollection1.Count + 1];
                    int j = 1;
                    foreach (XmlAttribute xmlAttribute in xmlDocument.DocumentElement.Attributes)
                    {
                        if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) != "xmlns" && xmlAttribute.Name.Substring(0, 3) != "xsi")
                        {
                            stringArray2[j] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                            ++j;
                        }
                    }
                    comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                    System.Array.Sort(stringArray2, comparer);
                    for (int index = 0, i = 0; index < stringArray.Length; ++index, ++i)
                    {
                        if (stringArray[index] == null)
                        {
                            stringArray[index] = stringArray2[i];
                        }
                    }
                }
                else
                {
                    stringArray = new string[1];
                    stringArray[0] = tag;
                }
                string canNmsp = null;
                for (int index = 0; index < stringArray.Length; ++index)
                {
                    if (stringArray[index] != null && stringArray[index].Substring(0, 5) == "xmlns")
                    {
                        canNmsp = canNmsp + " " + stringArray[index];
                    }
                }
                if (string.IsNullOrEmpty(canNmsp))
                {
                    canNmsp = "";
                }

                XmlDsigC14NTransform c14ntr = new XmlDsigC14NTransform(false);
                Type[] outputTypes = c14ntr.OutputTypes;
                string canonicalXml = "";
                c14ntr.LoadInput(xmlDocument);
                for (int index = 0; index < outputTypes.Length; ++index)
                {
                    if (outputTypes[index] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream, new UTF8Encoding());
                            canonicalXml = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unexpected exception caught: " + ex.ToString());

                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }

                string replace = "&#xD;";
                canonicalXml = canonicalXml.Replace(replace, "");

                byte[] bytes1 = new UTF8Encoding().GetBytes(canonicalXml);

                uint signType = CpTumar.CALG_TGR3411;
                IDigest digest1;

                string digestMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34311";
                string digestMethod = "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34311\"></ds:DigestMethod>";

                string signatureMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311";
                string signatureMethod = "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311\"></ds:SignatureMethod>";

                if (privKey.Algid == 10826)
                {
                    signType = CpTumar.CALG_TSTRIBOG32;
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                    digestMethodAlgorithm = digestStribog256;
                    digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog256 + "\"></ds:DigestMethod>";

                    signatureMethodAlgorithm = signGost_256;
                    signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_256 + "\"></ds:SignatureMethod>";
                }
                else if (privKey.Algid == CpTumar.ECGostSign2015_512)
                {
                    signType = CpTumar.CALG_TSTRIBOG64;
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                    digestMethodAlgorithm = digestStribog512;
                    digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog512 + "\"></ds:DigestMethod>";

                    signatureMethodAlgorithm = signGost_512;
                    signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_512 + "\"></ds:SignatureMethod>";
                }
                else
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                }
                digest1.BlockUpdate(bytes1, 0, bytes1.Length);
                byte[] digestValue = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(digestValue, 0);

                SignedInfo signedInfo = new SignedInfo();
                StringBuilder stringBuilder1 = new StringBuilder();
                stringBuilder1.Append("<ds:SignedInfo").Append(canNmsp).Append(">");
                stringBuilder1.Append("<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></ds:CanonicalizationMethod>");
                stringBuilder1.Append(signatureMethod);
                stringBuilder1.Append("<ds:Reference URI=\"\">");
                stringBuilder1.Append("<ds:Transforms>");
                stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"></ds:Transform>");
                stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments\"></ds:Transform>");
                stringBuilder1.Append("</ds:Transforms>");
                stringBuilder1.Append(digestMethod);
                stringBuilder1.Append("<ds:DigestValue>");
                byte[] bytes2 = Base64.Encode(digestValue);
                stringBuilder1.Append(Encoding.UTF8.GetString(bytes2));
                stringBuilder1.Append("</ds:DigestValue>");
                stringBuilder1.Append("</ds:Reference></ds:SignedInfo>");
                byte[] bytes3 = Encoding.UTF8.GetBytes(stringBuilder1.ToString());
                digest1.Reset();
                digest1.BlockUpdate(bytes3, 0, bytes3.Length);
                byte[] signedInfoDigest = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(signedInfoDigest, 0);

                if (privKey == null)
                {
                    throw new Exception("Error get keys");
                }
                ECGost3410Signer signer = new ECGost3410Signer();
                signer.Init(true, privKey.url);
                byte[] signatureValue = signer.GenerateSignature(signedInfoDigest, signType);

                // Save writes through this writer. It is not closed here, so SignedStream stays
                // open.
                XmlTextWriter xtw = new XmlTextWriter(SignedStream, new UTF8Encoding());

                XmlElement docElem = xmlDocument.DocumentElement;
                XmlNode node1 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Signature", "http://www.w3.org/2000/09/xmldsig#");
                xmlDocument.LastChild.AppendChild(node1);
                XmlNode node2 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignedInfo", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute1 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute1.Value = "http://www.w3.org/2000/09/xmldsig#";
                node2.Attributes.Append(attribute1);
                node1.AppendChild(node2);
                XmlNode node3 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute2 = xmlDocument.CreateAttribute("Algorithm");
                attribute2.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                node3.Attributes.Append(attribute2);
                XmlAttribute attribute3 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute3.Value = "http://www.w3.org/2000/09/xmldsig#";
                node3.Attributes.Append(attribute3);
                XmlNode node4 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignatureMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute4 = xmlDocument.CreateAttribute("Algorithm");
                attribute4.Value = signatureMethodAlgorithm;
                node4.Attributes.Append(attribute4);
                XmlAttribute attribute5 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute5.Value = "http://www.w3.org/2000/09/xmldsig#";
                node4.Attributes.Append(attribute5);
                XmlNode node5 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Reference", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute6 = xmlDocument.CreateAttribute("URI");
                attribute6.Value = "";
                node5.Attributes.Append(attribute6);
                XmlAttribute attribute7 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute7.Value = "http://www.w3.org/2000/09/xmldsig#";
                node5.Attributes.Append(attribute7);
                XmlNode node6 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transforms", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute8 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute8.Value = "http://www.w3.org/2000/09/xmldsig#";
                node6.Attributes.Append(attribute8);
                XmlNode node7 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute9 = xmlDocument.CreateAttribute("Algorithm");
                attribute9.Value = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
                node7.Attributes.Append(attribute9);
                XmlAttribute attribute10 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute10.Value = "http://www.w3.org/2000/09/xmldsig#";
                node7.Attributes.Append(attribute10);
                XmlNode node8 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute11 = xmlDocument.CreateAttribute("Algorithm");
                attribute11.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments";
                node8.Attributes.Append(attribute11);
                XmlAttribute attribute12 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute12.Value = "http://www.w3.org/2000/09/xmldsig#";
                node8.Attributes.Append(attribute12);
                node6.AppendChild(node7);
                node6.AppendChild(node8);
                node5.AppendChild(node6);
                XmlNode node9 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute13 = xmlDocument.CreateAttribute("Algorithm");
                attribute13.Value = digestMethodAlgorithm;
                node9.Attributes.Append(attribute13);
                XmlAttribute attribute14 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute14.Value = "http://www.w3.org/2000/09/xmldsig#";
                node9.Attributes.Append(attribute14);
                node5.AppendChild(node9);
                XmlNode node10 = xmlDocument.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute15 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute15.Value = "http://www.w3.org/2000/09/xmldsig#";
                node10.Attributes.Append(attribute15);
                byte[] bytes5 = Base64.Encode(digestValue);
                string @string1 = Encoding.UTF8.GetString(bytes5);
                XmlText xmlText1 = xmlDocument.CreateTextNode("");
                xmlText1.AppendData(@string1);
                node10.AppendChild(xmlText1);
                node5.AppendChild(node10);
                node2.AppendChild(node3);
                node2.AppendChild(node4);
                node2.AppendChild(node5);
                XmlNode node11 = xmlDocument.CreateElement("ds", "SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute16 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute16.Value = "http://www.w3.org/2000/09/xmldsig#";
                node11.Attributes.Append(attribute16);
                byte[] bytes6 = Base64.Encode(signatureValue);
                string @string2 = Encoding.UTF8.GetString(bytes6);
                XmlText xmlText2 = xmlDocument.CreateTextNode("");
                xmlText2.AppendData(@string2);
                node11.AppendChild(xmlText2);
                node1.AppendChild(node11);
                XmlNode node12 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute17 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute17.Value = "http://www.w3.org/2000/09/xmldsig#";
                node12.Attributes.Append(attribute17);
                node1.AppendChild(node12);
                XmlNode node13 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Data", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute18 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute18.Value = "http://www.w3.org/2000/09/xmldsig#";
                node13.Attributes.Append(attribute18);
                node12.AppendChild(node13);
                XmlNode node14 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute19 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute19.Value = "http://www.w3.org/2000/09/xmldsig#";
                node14.Attributes.Append(attribute19);
                string @string3 = Encoding.UTF8.GetString(Base64.Encode(cert_b));
                XmlText xmlText3 = xmlDocument.CreateTextNode("");
                xmlText3.AppendData(@string3);
                node14.AppendChild(xmlText3);
                node13.AppendChild(node14);
                xmlDocument.Save(xtw);
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

        }


        /// <summary>
        /// Signs the first element that has an attribute named exactly "id" (case-sensitive), with
        /// Reference URI "#" plus its value. The digest input is assembled by hand: the start tag
        /// comes from canonicalizing that element alone, then its canonical inner content, then its
        /// end tag. CheckElementSign repeats the same construction, so the two have to stay in
        /// step.
        /// </summary>
        private void SignXmlAttributeMain(Stream FileStream_, Stream SignedStream, string ElementName, AsymmetricKeyParameter privKey, byte[] cert_b)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(FileStream_);

                string tag = "";
                XmlAttributeCollection attributeCollection1 = xmlDocument.DocumentElement.Attributes;
                string[] stringArray = new string[attributeCollection1.Count + 1];
                int num = 0;
                foreach (XmlAttribute xmlAttribute in attributeCollection1)
                {
                    if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) == "xmlns" && xmlAttribute.Value != "http://www.w3.org/2000/09/xmldsig#")
                    {
                        stringArray[num] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                        ++num;
                    }
                }
                tag = "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"";
                stringArray[num] = tag;
                IComparer comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                System.Array.Sort(stringArray, comparer);
                if (stringArray[stringArray.Length - 1].Substring(0, 6) == "xmlns=")
                {
                    string[] stringArray2 = new string[stringArray.Length];
                    stringArray2[0] = stringArray[stringArray.Length - 1];
                    System.Array.Copy(stringArray, 0, stringArray2, 1, stringArray.Length - 1);
                    System.Array.Copy(stringArray2, stringArray, stringArray2.Length);
                }
                if (attributeCollection1.Count > 0)
                {
                    string[] stringArray2 = new string[attributeCollection1.Count + 1];
                    int j = 1;
                    foreach (XmlAttribute xmlAttribute in xmlDocument.DocumentElement.Attributes)
                    {
                        if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) != "xmlns" && xmlAttribute.Name.Substring(0, 3) != "xsi")
                        {
                            stringArray2[j] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                            ++j;
                        }
                    }
                    comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                    System.Array.Sort(stringArray2, comparer);
                    for (int index = 0, i = 0; index < stringArray.Length; ++index, ++i)
                    {
                        if (stringArray[index] == null)
                        {
                            stringArray[index] = stringArray2[i];
                        }
                    }
                }
                else
                {
                    stringArray = new string[1];
                    stringArray[0] = tag;
                }
                string canNmsp = null;
                for (int index = 0; index < stringArray.Length; ++index)
                {
                    if (stringArray[index] != null && stringArray[index].Substring(0, 5) == "xmlns")
                    {
                        canNmsp = canNmsp + " " + stringArray[index];
                    }
                }
                if (string.IsNullOrEmpty(canNmsp))
                {
                    canNmsp = "";
                }
                // The document was already loaded from this stream. Rewinding lets XmlTextReader
                // scan the raw text again, so the input has to be seekable.
                FileStream_.Seek(0, SeekOrigin.Begin);

                string refNmsp = "";
                string refId = "";
                XmlTextReader xmlTextReader = new XmlTextReader(FileStream_);
                xmlTextReader.XmlResolver = null;
                // Stops at the first node in document order that has an "id" attribute. refNmsp is
                // that node's qualified name and is used below with GetElementsByTagName.
                while (xmlTextReader.Read())
                {
                    if (xmlTextReader.AttributeCount != 0)
                    {
                        string attribute = xmlTextReader.GetAttribute("id");
                        if (attribute != null)
                        {
                            refNmsp = xmlTextReader.Name;
                            refId = attribute;
                            break;
                        }
                    }
                }

                XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName(refNmsp);
                XmlDsigC14NTransform c14ntr = new XmlDsigC14NTransform(false);
                // The input is the list of every element with that name, not the whole document.
                c14ntr.LoadInput(elementsByTagName);
                Type[] outputTypes = c14ntr.OutputTypes;

                string canonicalXml = "";
                for (int index = 0; index < outputTypes.Length; ++index)
                {
                    if (outputTypes[index] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream);
                            canonicalXml = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unexpected exception caught: " + ex.ToString());

                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }
                // The end tag is removed and the id attribute is put before every '>', which turns
                // the head into an open start tag. If the head reads "<p:item
                // xmlns:p=\"A\"></p:item>", it becomes "<p:item xmlns:p=\"A\" id=\"x1\">". Every
                // '>' is hit, so this yields a single start tag only when one element carries that
                // name.
                canonicalXml = canonicalXml.Replace("</" + refNmsp + ">", "");
                canonicalXml = canonicalXml.Replace(">", " id=\"" + refId + "\">");

                string headSignature = canonicalXml;
                canonicalXml = "";

                c14ntr.LoadInput(xmlDocument);
                for (int index = 0; index < outputTypes.Length; ++index)
                {
                    if (outputTypes[index] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream);
                            canonicalXml = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unexpected exception caught: " + ex.ToString());

                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }
                c14ntr = null;

                // The full canonical document is parsed again only to take the inner XML of the
                // first element with that name.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(canonicalXml);
                XmlNodeList list = doc.GetElementsByTagName(refNmsp);
                string elementContents = list.Item(0).InnerXml;

                // Digest input is the rebuilt start tag, then the canonical content, then the end
                // tag.
                canonicalXml = headSignature + elementContents + "</" + refNmsp + ">";

                string replace = "&#xD;";
                canonicalXml = canonicalXml.Replace(replace, "");

                byte[] bytes1 = new UTF8Encoding().GetBytes(canonicalXml);

                uint signType = CpTumar.CALG_TGR3411;
                IDigest digest1;

                string digestMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34311";
                string digestMethod = "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34311\"></ds:DigestMethod>";

                string signatureMethodAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311";
                string signatureMethod = "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311\"></ds:SignatureMethod>";

                if (privKey.Algid == 10826)
                {
                    signType = CpTumar.CALG_TSTRIBOG32;
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                    digestMethodAlgorithm = digestStribog256;
                    digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog256 + "\"></ds:DigestMethod>";

                    signatureMethodAlgorithm = signGost_256;
                    signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_256 + "\"></ds:SignatureMethod>";
                }
                else if (privKey.Algid == CpTumar.ECGostSign2015_512)
                {
                    signType = CpTumar.CALG_TSTRIBOG64;
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                    digestMethodAlgorithm = digestStribog512;
                    digestMethod = "<ds:DigestMethod Algorithm=\"" + digestStribog512 + "\"></ds:DigestMethod>";

                    signatureMethodAlgorithm = signGost_512;
                    signatureMethod = "<ds:SignatureMethod Algorithm=\"" + signGost_512 + "\"></ds:SignatureMethod>";
                }
                else
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                }
                digest1.BlockUpdate(bytes1, 0, bytes1.Length);
                byte[] digestValue = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(digestValue, 0);

                SignedInfo signedInfo = new SignedInfo();
                StringBuilder stringBuilder1 = new StringBuilder();
                stringBuilder1.Append("<ds:SignedInfo").Append(canNmsp).Append(">");
                stringBuilder1.Append("<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></ds:CanonicalizationMethod>");
                stringBuilder1.Append(signatureMethod);
                // The Reference URI is "#" plus refId here and in the DOM below. CheckReference
                // reads it back to choose the element path.
                stringBuilder1.Append("<ds:Reference URI=\"").Append("#").Append(refId).Append("\">");
                stringBuilder1.Append("<ds:Transforms>");
                stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"></ds:Transform>");
                stringBuilder1.Append("<ds:Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments\"></ds:Transform>");
                stringBuilder1.Append("</ds:Transforms>");
                stringBuilder1.Append(digestMethod);
                stringBuilder1.Append("<ds:DigestValue>");
                byte[] bytes2 = Base64.Encode(digestValue);
                stringBuilder1.Append(Encoding.UTF8.GetString(bytes2));
                stringBuilder1.Append("</ds:DigestValue>");
                stringBuilder1.Append("</ds:Reference></ds:SignedInfo>");
                byte[] bytes3 = Encoding.UTF8.GetBytes(stringBuilder1.ToString());
                digest1.Reset();
                digest1.BlockUpdate(bytes3, 0, bytes3.Length);
                byte[] signedInfoDigest = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(signedInfoDigest, 0);

                ECGost3410Signer signer = new ECGost3410Signer();
                // This overload is initialised from hProv and hKey, not from url as the
                // whole-document paths are.
                signer.Init(true, privKey.hProv, privKey.hKey);
                byte[] signatureValue = signer.GenerateSignature(signedInfoDigest, signType);

                privKey = null;

                XmlElement docElem = xmlDocument.DocumentElement;
                XmlNode node1 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Signature", "http://www.w3.org/2000/09/xmldsig#");
                xmlDocument.LastChild.AppendChild(node1);
                XmlNode node2 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignedInfo", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute1 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute1.Value = "http://www.w3.org/2000/09/xmldsig#";
                node2.Attributes.Append(attribute1);
                node1.AppendChild(node2);
                XmlNode node3 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute2 = xmlDocument.CreateAttribute("Algorithm");
                attribute2.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                node3.Attributes.Append(attribute2);
                XmlAttribute attribute3 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute3.Value = "http://www.w3.org/2000/09/xmldsig#";
                node3.Attributes.Append(attribute3);
                XmlNode node4 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "SignatureMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute4 = xmlDocument.CreateAttribute("Algorithm");
                attribute4.Value = signatureMethodAlgorithm;
                node4.Attributes.Append(attribute4);
                XmlAttribute attribute5 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute5.Value = "http://www.w3.org/2000/09/xmldsig#";
                node4.Attributes.Append(attribute5);
                XmlNode node5 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Reference", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute6 = xmlDocument.CreateAttribute("URI");
                attribute6.Value = "#" + refId;
                node5.Attributes.Append(attribute6);
                XmlAttribute attribute7 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute7.Value = "http://www.w3.org/2000/09/xmldsig#";
                node5.Attributes.Append(attribute7);
                XmlNode node6 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transforms", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute8 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute8.Value = "http://www.w3.org/2000/09/xmldsig#";
                node6.Attributes.Append(attribute8);
                XmlNode node7 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute9 = xmlDocument.CreateAttribute("Algorithm");
                attribute9.Value = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
                node7.Attributes.Append(attribute9);
                XmlAttribute attribute10 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute10.Value = "http://www.w3.org/2000/09/xmldsig#";
                node7.Attributes.Append(attribute10);
                XmlNode node8 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "Transform", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute11 = xmlDocument.CreateAttribute("Algorithm");
                attribute11.Value = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments";
                node8.Attributes.Append(attribute11);
                XmlAttribute attribute12 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute12.Value = "http://www.w3.org/2000/09/xmldsig#";
                node8.Attributes.Append(attribute12);
                node6.AppendChild(node7);
                node6.AppendChild(node8);
                node5.AppendChild(node6);
                XmlNode node9 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute13 = xmlDocument.CreateAttribute("Algorithm");
                attribute13.Value = digestMethodAlgorithm;
                node9.Attributes.Append(attribute13);
                XmlAttribute attribute14 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute14.Value = "http://www.w3.org/2000/09/xmldsig#";
                node9.Attributes.Append(attribute14);
                node5.AppendChild(node9);
                XmlNode node10 = xmlDocument.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute15 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute15.Value = "http://www.w3.org/2000/09/xmldsig#";
                node10.Attributes.Append(attribute15);
                byte[] bytes5 = Base64.Encode(digestValue);
                string @string1 = Encoding.UTF8.GetString(bytes5);
                XmlText xmlText1 = xmlDocument.CreateTextNode("");
                xmlText1.AppendData(@string1);
                node10.AppendChild(xmlText1);
                node5.AppendChild(node10);
                node2.AppendChild(node3);
                node2.AppendChild(node4);
                node2.AppendChild(node5);
                XmlNode node11 = xmlDocument.CreateElement("ds", "SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute16 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute16.Value = "http://www.w3.org/2000/09/xmldsig#";
                node11.Attributes.Append(attribute16);
                byte[] bytes6 = Base64.Encode(signatureValue);
                string @string2 = Encoding.UTF8.GetString(bytes6);
                XmlText xmlText2 = xmlDocument.CreateTextNode("");
                xmlText2.AppendData(@string2);
                node11.AppendChild(xmlText2);
                node1.AppendChild(node11);
                XmlNode node12 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute17 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute17.Value = "http://www.w3.org/2000/09/xmldsig#";
                node12.Attributes.Append(attribute17);
                node1.AppendChild(node12);
                XmlNode node13 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Data", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute18 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute18.Value = "http://www.w3.org/2000/09/xmldsig#";
                node13.Attributes.Append(attribute18);
                node12.AppendChild(node13);
                XmlNode node14 = xmlDocument.CreateNode(XmlNodeType.Element, "ds", "X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
                XmlAttribute attribute19 = xmlDocument.CreateAttribute("xmlns:ds");
                attribute19.Value = "http://www.w3.org/2000/09/xmldsig#";
                node14.Attributes.Append(attribute19);
                string @string3 = Encoding.UTF8.GetString(Base64.Encode(cert_b));
                XmlText xmlText3 = xmlDocument.CreateTextNode("");
                xmlText3.AppendData(@string3);
                node14.AppendChild(xmlText3);
                node13.AppendChild(node14);
                XmlTextWriter xtw = new XmlTextWriter(SignedStream, new UTF8Encoding());
                xmlDocument.Save(xtw);


            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

        }

        /// <summary>
        /// Culture comparer used to order namespace declarations. The same reference, including two
        /// nulls, compares equal; null sorts before any string; a non-string throws
        /// ArgumentException. The order comes from en-US StringSort rules, not ordinal code points.
        /// Changing the culture or the options changes the declaration order written into
        /// SignedInfo, and so the signed bytes.
        /// </summary>
        public class MyStringComparer : IComparer
        {
            private CompareOptions myOptions;
            private CompareInfo myComp;

            public MyStringComparer(CompareInfo cmpi, CompareOptions options)
            {
                myComp = cmpi;
                myOptions = options;
            }

            public int Compare(object a, object b)
            {
                if (a == b)
                {
                    return 0;
                }
                if (a == null)
                {
                    return -1;
                }
                if (b == null)
                {
                    return 1;
                }
                string s1 = a as string;
                string s2 = b as string;
                if (s1 != null && s2 != null)
                {
                    return myComp.Compare(s1, s2, myOptions);
                }
                throw new ArgumentException("a and b should be strings.");
            }
        }

        /// <summary>
        /// Whole-document verification. A Reference with a non-empty URI hands the work to
        /// CheckElementSign. Otherwise the canonical document minus the Signature must hash to
        /// DigestValue, and the rebuilt SignedInfo must verify against the certificate in the file.
        /// </summary>
        private bool VerifyXmlFileMain(Stream SignedStream)
        {
            bool result = false;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                int uHashSize;
                int uSessionSize;
                uint sign_type;

                xmlDocument.Load(SignedStream);

                // CheckReference also stores the Reference URI in signed_tag, which
                // VerifySignedInfo reads later, so this call has to come first.
                if (CheckReference(xmlDocument))
                {
                    return CheckElementSign(SignedStream, xmlDocument);
                }

                XmlElement docElem = xmlDocument.DocumentElement;

                // Only the prefix "ds" is recognised. Without a ds:SignatureMethod, SignedInfo is
                // rebuilt with unprefixed names and a default declaration for the dsig namespace.
                int without_ds = 0;
                XmlNodeList elGostType = xmlDocument.GetElementsByTagName("ds:SignatureMethod");
                if (elGostType.Count == 0)
                {
                    elGostType = xmlDocument.GetElementsByTagName("SignatureMethod");
                    without_ds = 1;
                }
                bool isGost = false;
                uHashSize = 32;
                uSessionSize = 64;
                sign_type = CpTumar.CALG_TGR3411;
                // The SignatureMethod URI sets the digest for the document hash and the expected
                // sizes. The 512-bit method doubles them to a 64-byte hash and a 128-byte
                // signature. Any other URI leaves isGost false.
                foreach (XmlNode el in elGostType)
                {
                    foreach (XmlAttribute attrCurrent in el.Attributes)
                    {
                        if (attrCurrent.Value == "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311")
                        {
                            isGost = true;
                        }
                        if (attrCurrent.Value == signGost_256)
                        {
                            isGost = true;
                            sign_type = CpTumar.CALG_TSTRIBOG32;
                        }
                        if (attrCurrent.Value == signGost_512)
                        {
                            isGost = true;
                            uHashSize = 64;
                            uSessionSize = 128;
                            sign_type = CpTumar.CALG_TSTRIBOG64;
                        }

                    }
                }

                if (!isGost)
                {
                    throw new Exception("Not Gost XML");
                }

                XmlNodeList signedInfo_s = xmlDocument.GetElementsByTagName("ds:SignedInfo");
                if (signedInfo_s == null)
                {
                    signedInfo_s = xmlDocument.GetElementsByTagName("SignedInfo");
                }
                foreach (XmlNode tNode in signedInfo_s)
                {
                    if (tNode.Name == "ds:SignedInfo" || tNode.Name == "SignedInfo")
                    {
                        signedInfo = tNode.OuterXml;
                        break;
                    }
                }

                string element_name = docElem.Name;
                SignedStream.Seek(0, SeekOrigin.Begin);
                StreamReader str = new StreamReader(SignedStream, new UTF8Encoding());
                string tStr = str.ReadToEnd();
                int index = tStr.IndexOf("<ds:Signature");
                if (index == -1)
                {
                    index = tStr.IndexOf("<Signature");
                }
                // The Signature is cut out as text. Everything before the first "<ds:Signature"
                // (or "<Signature") is kept and the root's end tag is added back, which stands in
                // for the enveloped-signature transform. For example,
                // "<a><b/><ds:Signature>…</ds:Signature></a>" becomes "<a><b/></a>". Anything
                // after the Signature inside the root is lost. If neither marker occurs, index is
                // -1, Substring throws, and the method returns false.
                string tBytes = tStr.Substring(0, index) + "</" + element_name + ">";

                string canNmsp = "";

                XmlAttributeCollection attributeCollection = xmlDocument.DocumentElement.Attributes;
                string[] stringArray = new string[attributeCollection.Count + 1];
                int num = 0;
                foreach (XmlAttribute xmlAttribute in attributeCollection)
                {
                    if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) == "xmlns" && xmlAttribute.Value != "http://www.w3.org/2000/09/xmldsig#")
                    {
                        stringArray[num] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                        ++num;
                    }
                }
                // The rebuilt SignedInfo must declare the dsig namespace the same way the file
                // does, prefixed or default.
                if (without_ds == 0)
                {
                    canNmsp = "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"";
                }
                else
                {
                    canNmsp = "xmlns=\"http://www.w3.org/2000/09/xmldsig#\"";
                }
                stringArray[num] = canNmsp;
                IComparer comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                System.Array.Sort(stringArray, comparer);
                if (stringArray[stringArray.Length - 1].Substring(0, 6) == "xmlns=")
                {
                    string[] stringArray2 = new string[stringArray.Length];
                    stringArray2[0] = stringArray[stringArray.Length - 1];
                    System.Array.Copy(stringArray, 0, stringArray2, 1, stringArray.Length - 1);
                    System.Array.Copy(stringArray2, stringArray, stringArray2.Length);
                }
                if (attributeCollection.Count > 0)
                {
                    string[] stringArray2 = new string[attributeCollection.Count + 1];
                    int j = 1;
                    foreach (XmlAttribute xmlAttribute in attributeCollection)
                    {
                        if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) != "xmlns" && xmlAttribute.Name.Substring(0, 3) != "xsi")
                        {
                            stringArray2[j] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                            ++j;
                        }
                    }
                    comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                    System.Array.Sort(stringArray2, comparer);
                    for (int o = 0, i = 0; o < stringArray.Length; ++o, ++i)
                    {
                        if (stringArray[o] == null)
                        {
                            stringArray[o] = stringArray2[i];
                        }
                    }
                }
                else
                {
                    stringArray = new string[1];
                    stringArray[0] = canNmsp;
                }

                string canNmsp2 = null;
                for (int o = 0; o < stringArray.Length; ++o)
                {
                    if (stringArray[o] != null && stringArray[o].Substring(0, 5) == "xmlns")
                    {
                        canNmsp2 = canNmsp2 + " " + stringArray[o];
                    }
                }


                // The cut text is parsed again from a stream; canonicalization drops the XML
                // declaration.
                XmlDsigC14NTransform c14ntr = new XmlDsigC14NTransform(false);
                MemoryStream tStream2 = new MemoryStream(new UTF8Encoding().GetBytes(tBytes));
                c14ntr.LoadInput(tStream2);
                tStream2.Close();
                Type[] outputTypes = c14ntr.OutputTypes;
                string canonicalXml = "";
                for (int index2 = 0; index2 < outputTypes.Length; ++index2)
                {
                    if (outputTypes[index2] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream, new UTF8Encoding());
                            canonicalXml = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unexpected exception caught: " + ex.ToString());
                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }
                byte[] hashOut = new byte[uHashSize];
                byte[] sign = new byte[uSessionSize];
                byte[] reverseSign = new byte[uSessionSize];
                byte[] cert = new byte[3000];
                char[] inData = new char[1000];
                int i1 = 0;
                int i2 = 0;
                int i3 = 0;
                SignedStream.Seek(0, SeekOrigin.Begin);
                XmlTextReader reader = new XmlTextReader(SignedStream);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    // Only the first DigestValue is taken. Up to 500 characters are read; unused
                    // buffer slots stay '\0' and are removed below.
                    if (reader.Name == "ds:DigestValue" || reader.Name == "DigestValue")
                    {
                        if (i1 == 0)
                        {
                            char[] inData1 = new char[500];
                            reader.ReadChars(inData1, 0, inData1.Length);
                            hashRead = new string(inData1);
                            if (hashRead.Contains('\0'))
                                hashRead = hashRead.Replace("\0", "");
                            // hashRead keeps its line breaks, with carriage returns written as
                            // "&#xD;" the way canonical XML escapes them, because it is pasted
                            // verbatim into the rebuilt SignedInfo. hashRead1 is the same text
                            // with breaks and spaces stripped so it can be Base64-decoded.
                            if (hashRead.Contains("&#13;\r\n"))
                                hashRead = hashRead.Replace("&#13;\r\n", "&#xD;\n");
                            if (hashRead.Contains("&#13;\n"))
                                hashRead = hashRead.Replace("&#13;\n", "&#xD;\n");
                            if (hashRead.Contains("&#13;\r"))
                                hashRead = hashRead.Replace("&#13;\r", "&#xD;\n");
                            string hashRead1 = hashRead;
                            if (hashRead1.Contains("&#xD;\n"))
                                hashRead1 = hashRead1.Replace("&#xD;\n", "");
                            if (hashRead1.Contains("\r\n"))
                                hashRead1 = hashRead1.Replace("\r\n", "");
                            if (hashRead1.Contains('\n'))
                                hashRead1 = hashRead1.Replace("\n", "");
                            if (hashRead1.Contains(" "))
                                hashRead1 = hashRead1.Replace(" ", "");
                            hashOut = Base64.Decode(hashRead1);
                            i1 = 1;
                        }
                    }
                    if (reader.Name == "ds:SignatureValue" || reader.Name == "SignatureValue")
                    {
                        if (i2 == 0)
                        {
                            // At most 200 characters are read; any longer Base64 value is cut off.
                            char[] inData2 = new char[200];
                            reader.ReadChars(inData2, 0, inData2.Length);
                            string str2 = new string(inData2);
                            if (str2.Contains('\n'))
                                str2 = str2.Replace("\n", "");
                            if (str2.Contains('\0'))
                                str2 = str2.Replace("\0", "");
                            if (str2.Contains(" "))
                                str2 = str2.Replace(" ", "");
                            if (str2.Contains("&#13;"))
                                str2 = str2.Replace("&#13;", "");
                            sign = Base64.Decode(str2);
                        }
                    }
                    if (reader.Name == "ds:X509Certificate" || reader.Name == "X509Certificate")
                    {
                        if (i3 == 0)
                        {
                            // At most 3000 characters of the certificate are read; anything longer
                            // is cut off.
                            char[] inData3 = new char[3000];
                            reader.ReadChars(inData3, 0, 3000);
                            string str3 = new string(inData3);
                            if (str3.Contains('\n'))
                                str3 = str3.Replace("\n", "");
                            if (str3.Contains('\0'))
                                str3 = str3.Replace("\0", "");
                            if (str3.Contains(" "))
                                str3 = str3.Replace(" ", "");
                            if (str3.Contains("&#13;"))
                                str3 = str3.Replace("&#13;", "");
                            cert = Base64.Decode(str3);
                        }
                    }

                }

                // SignerName is set before any check, so it holds the subject even when
                // verification fails.
                X509Certificate x509Certificate = new X509CertificateParser().ReadCertificate(cert);
                SignerName = x509Certificate.SubjectDN.ToString();

                byte[] bytes1 = new UTF8Encoding().GetBytes(canonicalXml);

                IDigest digest1;

                // The document digest follows the SignatureMethod in the file, while
                // VerifySignedInfo takes its digest from the certificate key. The two have to
                // agree for a file to pass.
                if(sign_type == CpTumar.CALG_TSTRIBOG32)
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                }
                else if (sign_type == CpTumar.CALG_TSTRIBOG64)
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                }
                else
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                }
                
                digest1.BlockUpdate(bytes1, 0, bytes1.Length);
                byte[] digestValue = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(digestValue, 0);

                bool hashDiffers = false;
                // hashOut must be at least as long as the computed digest. A shorter decoded value
                // throws, and the method returns false.
                for (int i = 0; i < digestValue.Length; i++)
                {
                    if (digestValue[i] != hashOut[i])
                    {
                        hashDiffers = true;
                    }
                }
                if (hashDiffers)
                {
                    throw new Exception("Bad hash");
                }

                // First tries SignedInfo with no separators, the form this class writes, then with
                // "\n" after each element.
                if (VerifySignedInfo(canNmsp2, null, hashOut, sign, x509Certificate, without_ds))
                {
                    result = true;
                }
                else if (VerifySignedInfo(canNmsp2, "\n", hashOut, sign, x509Certificate, without_ds))
                {
                    result = true;
                }
                else
                {
                    throw new Exception("Bad signature");
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Rebuilds SignedInfo from a fixed template instead of reading it from the document. It
        /// hashes the result with the digest implied by the certificate key and checks sign_ex
        /// against that hash. Only files whose SignedInfo matches this template byte for byte can
        /// pass. On failure it returns false and sets lastError.
        /// </summary>
        private bool VerifySignedInfo(string sign_info_attr, string enter, byte[] hash_ex, byte[] sign_ex, X509Certificate cert, int without_ds)
        {
            bool result = false;
            try
            {
                IDigest digest;
                uint sign_type = CpTumar.CALG_TGR3411;
                string signatureMethod = "SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311\"></";
                string digestMethod = "DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#gost34311\"></";
                // Digest, sign_type and both URIs follow the certificate key's Algid, with the
                // same mapping as signing.
                AsymmetricKeyParameter pubKey = cert.GetPublicKey();

                if (pubKey.Algid == 10826)
                {
                    digest = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                    sign_type = CpTumar.CALG_TSTRIBOG32;
                    signatureMethod = "SignatureMethod Algorithm=\"" + signGost_256 + "\"></";
                    digestMethod = "DigestMethod Algorithm=\"" + digestStribog256 + "\"></";
                }
                else if (pubKey.Algid == CpTumar.ECGostSign2015_512)
                {
                    digest = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                    sign_type = CpTumar.CALG_TSTRIBOG64;
                    signatureMethod = "SignatureMethod Algorithm=\"" + signGost_512 + "\"></";
                    digestMethod = "DigestMethod Algorithm=\"" + digestStribog512 + "\"></";
                }
                else
                {
                    digest = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                    sign_type = CpTumar.CALG_TGR3411;
                }

                string dsPrefix = "";
                if (without_ds == 0)
                {
                    dsPrefix = "ds:";
                }
                else
                {
                    dsPrefix = "";
                }

                StringBuilder signedInfoXml = new StringBuilder();
                // StringBuilder.Append(null) adds nothing, so enter == null produces the compact
                // form.
                signedInfoXml.Append("<").Append(dsPrefix).Append("SignedInfo")
                 .Append(sign_info_attr).Append(">").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append("CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></").Append(dsPrefix).Append("CanonicalizationMethod>").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append(signatureMethod).Append(dsPrefix).Append("SignatureMethod>").Append(enter);
                signedInfoXml.Append("");
                // signed_tag comes from CheckReference. Empty means the whole document; a value
                // without a leading "#" gets one added.
                if (string.IsNullOrEmpty(signed_tag))
                {
                    signedInfoXml.Append("<").Append(dsPrefix).Append("Reference URI=\"\">").Append(enter);
                }
                else if (!signed_tag.StartsWith("#"))
                {
                    signedInfoXml.Append("<").Append(dsPrefix).Append("Reference URI=\"").Append("#").Append(signed_tag).Append("\">").Append(enter);
                }
                else
                {
                    signedInfoXml.Append("<").Append(dsPrefix).Append("Reference URI=\"").Append(signed_tag).Append("\">").Append(enter);
                }
                signedInfoXml.Append("<").Append(dsPrefix).Append("Transforms>").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append("Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"></").Append(dsPrefix).Append("Transform>").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append("Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments\"></").Append(dsPrefix).Append("Transform>").Append(enter);
                signedInfoXml.Append("</").Append(dsPrefix).Append("Transforms>").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append(digestMethod).Append(dsPrefix).Append("DigestMethod>").Append(enter);
                signedInfoXml.Append("<").Append(dsPrefix).Append("DigestValue>");
                // hashRead is inserted as read from the file, so the rebuilt DigestValue keeps the
                // file's Base64 line layout.
                signedInfoXml.Append(hashRead);
                signedInfoXml.Append("</").Append(dsPrefix).Append("DigestValue>").Append(enter);
                signedInfoXml.Append("</").Append(dsPrefix).Append("Reference>").Append(enter)
                         .Append("</").Append(dsPrefix).Append("SignedInfo>");


                byte[] bytes1 = System.Text.Encoding.UTF8.GetBytes(signedInfoXml.ToString());
                digest.BlockUpdate(bytes1, 0, bytes1.Length);
                byte[] signedInfoDigest = new byte[digest.GetDigestSize()];
                digest.DoFinal(signedInfoDigest, 0);


                ECGost3410Signer signer = new ECGost3410Signer();
                // false puts the signer into verification mode using the certificate key's
                // handles.
                signer.Init(false, pubKey.hProv, pubKey.hKey);

                // The signature is split into two equal halves. With an odd length, the last byte
                // belongs to neither half.
                byte[] iR = new byte[sign_ex.Length / 2];
                byte[] iS = new byte[sign_ex.Length / 2];

                int counter = 0;
                for (int i = 0; i < iR.Length; i++)
                {
                    iR[i] = sign_ex[i];
                    counter++;
                }
                for (int i = 0; i < iS.Length; i++)
                {
                    iS[i] = sign_ex[counter];
                    counter++;
                }

                // Four layouts are tried in turn: as stored, halves swapped, each half
                // byte-reversed, and the reversed halves swapped. For a 64-byte value the first
                // two are [0..31][32..63] and [32..63][0..31]. "Bad Signature" is raised only
                // after all four fail.
                if (!signer.VerifySignature(signedInfoDigest, sign_ex, sign_type))
                {
                    byte[] R_S = new byte[sign_ex.Length];

                    Array.Copy(iS, 0, R_S, 0, iS.Length);
                    Array.Copy(iR, 0, R_S, iS.Length, iR.Length);

                    if (!signer.VerifySignature(signedInfoDigest, R_S, sign_type))
                    {
                        // The halves are reversed in place, so the fourth layout also uses the
                        // reversed halves.
                        Array.Reverse(iR);
                        Array.Reverse(iS);

                        byte[] rev_R_S = new byte[sign_ex.Length];
                        Array.Copy(iR, 0, rev_R_S, 0, iR.Length);
                        Array.Copy(iS, 0, rev_R_S, iR.Length, iS.Length);

                        if (!signer.VerifySignature(signedInfoDigest, rev_R_S, sign_type))
                        {
                            byte[] rev_R_S2 = new byte[sign_ex.Length];
                            Array.Copy(iS, 0, rev_R_S2, 0, iS.Length);
                            Array.Copy(iR, 0, rev_R_S2, iS.Length, iR.Length);
                            if (!signer.VerifySignature(signedInfoDigest, rev_R_S2, sign_type))
                            {
                                throw new Exception("Bad Signature");
                            }
                        }
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Clears signed_tag, then looks at Reference elements, unprefixed first and then "ds:".
        /// The first URI attribute found decides the result. An empty URI gives false, meaning the
        /// whole-document path. A non-empty URI is stored in signed_tag and gives true. No URI
        /// attribute at all gives false.
        /// </summary>
        private bool CheckReference(XmlDocument xmlDocument)
        {
            signed_tag = "";
            XmlNodeList references = xmlDocument.GetElementsByTagName("Reference");
            if (references.Count == 0)
            {
                references = xmlDocument.GetElementsByTagName("ds:Reference");
            }
            if (references.Count == 0)
            {
                return false;
            }
            foreach (XmlNode el in references)
            {
                foreach (XmlAttribute attrCurrent in el.Attributes)
                {
                    if (attrCurrent.Name == "URI")
                    {
                        if (attrCurrent.Value == "")
                        {
                            return false;
                        }
                        signed_tag = attrCurrent.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Element-level check for files written by SignXmlAttributeMain. The digest input is
        /// rebuilt the same way, from the text with the Signature cut off. It consists of the
        /// canonical start tag of the first element with an "id" attribute, with the id appended,
        /// then that element's canonical content, then its end tag.
        /// </summary>
        private bool CheckElementSign(Stream SignedStream, XmlDocument xmlDocument)
        {
            bool result = false;
            try
            {
                XmlElement docElem = xmlDocument.DocumentElement;

                int without_ds = 0;
                XmlNodeList elGostType = xmlDocument.GetElementsByTagName("ds:SignatureMethod");
                if (elGostType.Count == 0)
                {
                    elGostType = xmlDocument.GetElementsByTagName("SignatureMethod");
                    without_ds = 1;
                }
                bool isGost = false;

                int uHashSize = 32;
                int uSessionSize = 64;
                // Here SignatureMethod only sets isGost and the sizes; the digest algorithm below
                // follows the certificate key.
                foreach (XmlNode el in elGostType)
                {
                    foreach (XmlAttribute attrCurrent in el.Attributes)
                    {
                        if (attrCurrent.Value == "http://www.w3.org/2001/04/xmldsig-more#gost34310-gost34311")
                        {
                            isGost = true;
                        }
                        if (attrCurrent.Value == signGost_256)
                        {
                            isGost = true;
                        }
                        if (attrCurrent.Value == signGost_512)
                        {
                            isGost = true;
                            uHashSize = 64;
                            uSessionSize = 128;

                        }

                    }
                }

                if (!isGost)
                {
                    throw new Exception("Not Gost XML");
                }

                string element_name = docElem.Name;
                SignedStream.Seek(0, SeekOrigin.Begin);
                StreamReader str = new StreamReader(SignedStream, new UTF8Encoding());
                string tStr = str.ReadToEnd();
                int signatureIndex = tStr.IndexOf("<ds:Signature");
                if (signatureIndex == -1)
                {
                    signatureIndex = tStr.IndexOf("<Signature");
                }

                // Same textual cut as the whole-document path. The Signature must be the last
                // content of the root.
                string tBytes = tStr.Substring(0, signatureIndex) + "</" + element_name + ">";

                string canNmsp = "";

                XmlAttributeCollection attributeCollection = xmlDocument.DocumentElement.Attributes;
                string[] stringArray = new string[attributeCollection.Count + 1];
                int num = 0;
                foreach (XmlAttribute xmlAttribute in attributeCollection)
                {
                    if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) == "xmlns" && xmlAttribute.Value != "http://www.w3.org/2000/09/xmldsig#")
                    {
                        stringArray[num] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                        ++num;
                    }
                }
                if (without_ds == 0)
                {
                    canNmsp = "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"";
                }
                else
                {
                    canNmsp = "xmlns=\"http://www.w3.org/2000/09/xmldsig#\"";
                }
                stringArray[num] = canNmsp;
                IComparer comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                System.Array.Sort(stringArray, comparer);
                if (stringArray[stringArray.Length - 1].Substring(0, 6) == "xmlns=")
                {
                    string[] stringArray2 = new string[stringArray.Length];
                    stringArray2[0] = stringArray[stringArray.Length - 1];
                    System.Array.Copy(stringArray, 0, stringArray2, 1, stringArray.Length - 1);
                    System.Array.Copy(stringArray2, stringArray, stringArray2.Length);
                }
                if (attributeCollection.Count > 0)
                {
                    string[] stringArray2 = new string[attributeCollection.Count + 1];
                    int j = 1;
                    foreach (XmlAttribute xmlAttribute in attributeCollection)
                    {
                        if (xmlAttribute.Name.Length >= 5 && xmlAttribute.Name.Substring(0, 5) != "xmlns" && xmlAttribute.Name.Substring(0, 3) != "xsi")
                        {
                            stringArray2[j] = xmlAttribute.Name + "=\"" + xmlAttribute.Value + "\"";
                            ++j;
                        }
                    }
                    comparer = new MyStringComparer(CompareInfo.GetCompareInfo("en-US"), CompareOptions.StringSort);
                    System.Array.Sort(stringArray2, comparer);
                    for (int index = 0, i = 0; index < stringArray.Length; ++index, ++i)
                    {
                        if (stringArray[index] == null)
                        {
                            stringArray[index] = stringArray2[i];
                        }
                    }
                }
                else
                {
                    stringArray = new string[1];
                    stringArray[0] = canNmsp;
                }

                string canNmsp2 = null;
                for (int index = 0; index < stringArray.Length; ++index)
                {
                    if (stringArray[index] != null && stringArray[index].Substring(0, 5) == "xmlns")
                    {
                        canNmsp2 = canNmsp2 + " " + stringArray[index];
                    }
                }

                // The "id" lookup scans raw text, as SignXmlAttributeMain does, here on the text
                // with the Signature cut off.
                MemoryStream tStream = new MemoryStream(new UTF8Encoding().GetBytes(tBytes));
                string refNmsp = "";
                string refId = "";
                XmlTextReader xmlTextReader = new XmlTextReader(tStream);
                xmlTextReader.XmlResolver = null;
                while (xmlTextReader.Read())
                {
                    if (xmlTextReader.AttributeCount != 0)
                    {
                        string attribute = xmlTextReader.GetAttribute("id");
                        if (attribute != null)
                        {
                            refNmsp = xmlTextReader.Name;
                            refId = attribute;
                            break;
                        }
                    }
                }


                XmlDocument xmlDocument2 = new XmlDocument();
                tStream.Seek(0, SeekOrigin.Begin);
                xmlDocument2.Load(tStream);
                tStream.Close();
                XmlNodeList elementsByTagName = xmlDocument2.GetElementsByTagName(refNmsp);
                XmlDsigC14NTransform c14ntr = new XmlDsigC14NTransform(false);
                c14ntr.LoadInput(elementsByTagName);
                Type[] outputTypes = c14ntr.OutputTypes;

                string headSignature = "";
                for (int index = 0; index < outputTypes.Length; ++index)
                {
                    if (outputTypes[index] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream, new UTF8Encoding());
                            headSignature = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }
                // Same start-tag rebuild as in SignXmlAttributeMain; both must produce identical
                // text for the digests to match.
                headSignature = headSignature.Replace("</" + refNmsp + ">", "");
                headSignature = headSignature.Replace(">", " id=\"" + refId + "\">");

                string tString = headSignature;

                headSignature = "";

                c14ntr.LoadInput(xmlDocument2);
                for (int index = 0; index < outputTypes.Length; ++index)
                {
                    if (outputTypes[index] == typeof(Stream))
                    {
                        try
                        {
                            MemoryStream memoryStream = (MemoryStream)c14ntr.GetOutput(typeof(Stream));
                            StreamReader streamReader = new StreamReader(memoryStream);
                            headSignature = streamReader.ReadToEnd();
                            memoryStream.Close();
                            streamReader.Close();
                            break;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                    else
                        c14ntr.GetOutput();
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(headSignature);
                XmlNodeList list = doc.GetElementsByTagName(refNmsp);
                string elementContents = list.Item(0).InnerXml;

                headSignature = tString + elementContents + "</" + refNmsp + ">";

                byte[] hashOut = new byte[uHashSize];
                byte[] sign = new byte[uSessionSize];
                byte[] reverseSign = new byte[uSessionSize];
                byte[] cert = new byte[1000];
                char[] inData = new char[1000];

                int i1 = 0;
                int i2 = 0;
                int i3 = 0;
                SignedStream.Seek(0, SeekOrigin.Begin);
                XmlTextReader reader = new XmlTextReader(SignedStream);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.Name == "ds:DigestValue" || reader.Name == "DigestValue")
                    {
                        if (i1 == 0)
                        {
                            // ReadBase64 decodes at most uHashSize bytes straight into hashOut.
                            // hashRead is then re-encoded from those bytes, so here the rebuilt
                            // SignedInfo carries unbroken Base64.
                            reader.ReadBase64(hashOut, 0, uHashSize);
                            hashRead = Encoding.UTF8.GetString(Base64.Encode(hashOut));
                            i1 = 1;
                        }
                    }
                    if (reader.Name == "ds:SignatureValue" || reader.Name == "SignatureValue")
                    {
                        if (i2 == 0)
                        {
                            // Up to 200 signature bytes are decoded, and the array is trimmed to
                            // the count actually read.
                            byte[] buffer = new byte[200];
                            int n = reader.ReadBase64(buffer, 0, buffer.Length);
                            sign = new byte[n];
                            for (int i = 0; i < n; i++)
                            {
                                sign[i] = buffer[i];
                            }
                        }
                    }
                    if (reader.Name == "ds:X509Certificate" || reader.Name == "X509Certificate")
                    {
                        if (i3 == 0)
                        {
                            // Up to 3000 certificate bytes are decoded, and the array is trimmed
                            // to the count read.
                            byte[] buffer = new byte[3000];
                            int n = reader.ReadBase64(buffer, 0, buffer.Length);
                            cert = new byte[n];
                            for (int i = 0; i < n; i++)
                            {
                                cert[i] = buffer[i];
                            }

                        }
                    }

                }

                byte[] bytes1 = new UTF8Encoding().GetBytes(headSignature);

                X509Certificate x509Certificate = new X509CertificateParser().ReadCertificate(cert);
                AsymmetricKeyParameter pubKey = x509Certificate.GetPublicKey();
                IDigest digest1;

                if (pubKey.Algid == 10826)
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(32);
                }
                else if (pubKey.Algid == CpTumar.ECGostSign2015_512)
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.STRIBOGDigest(64);
                }
                else
                {
                    digest1 = new Kz.BelvaTro.Crypto.Digests.Gost3411Digest();
                }

                digest1.BlockUpdate(bytes1, 0, bytes1.Length);
                byte[] digestValue = new byte[digest1.GetDigestSize()];
                digest1.DoFinal(digestValue, 0);
                digest1.Dispose();

                bool hashDiffers = false;
                for (int i = 0; i < digestValue.Length; i++)
                {
                    if (digestValue[i] != hashOut[i])
                    {
                        hashDiffers = true;
                    }
                }
                // Set before the hash comparison, so it is filled even for a file that fails.
                SignerName = x509Certificate.SubjectDN.ToString();

                if (hashDiffers)
                {
                    throw new Exception("Bad hash");
                }

                // Only the compact SignedInfo form is tried on this path.
                if (!VerifySignedInfo(canNmsp2, null, hashOut, sign, x509Certificate, without_ds))
                {
                    throw new Exception("Bad signature");
                }

                result = true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the static lastError shared by all instances.
        /// </summary>
        public string GetLastError()
        {
            return lastError;
        }
    }
}
