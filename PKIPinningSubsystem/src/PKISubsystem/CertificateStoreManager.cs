/*
 * Opens X509 certificate stores, either to add a certificate file or to read a store's contents.
 * GetCertsInStore copies a store's certificates into a new collection and returns null if anything
 * fails; the helper process treats that null as an initialization failure. ImportCertToStore loads
 * a certificate from a path and adds it to a named store opened for writing, and its finally block
 * closes the store.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HelperLib;

namespace PKISubsystem
{
    internal class CertificateStoreManager
    {
        private byte[] ConvertX509Certificate2ToByteArray(X509Certificate2 cert)
        {
            return cert.Export(X509ContentType.Cert);
        }

        private X509Certificate2 ConvertByteArrayToX509Certificate2(byte[] arr)
        {
            return new X509Certificate2(arr);
        }

        public bool ImportCertToStore(string certStoreName, StoreLocation location, string certPath)
        {
            X509Store store;
            try
            {
                // An invalid store name throws ArgumentException here and is reported as false
                // before any store is opened.
                store = new X509Store(certStoreName, location);
            }
            catch (ArgumentException)
            {
                return false;
            }
            try
            {
                store.Open(OpenFlags.ReadWrite);
                var cert2 = new X509Certificate2(certPath);
                store.Add(cert2);
            }
            catch (Exception e)
            {
                // Argument, cryptographic and security exceptions are reported as false, and the
                // store is still closed.
                if (e is ArgumentException || e is CryptographicException || e is SecurityException || e is ArgumentNullException)
                {
                    return false;
                }
            }
            finally
            {
                store.Close();
            }
            return true;
        }

        public static X509Certificate2Collection GetCertsInStore(StoreName certStoreName, StoreLocation location)
        {
            X509Store store = new X509Store(certStoreName, location);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // The copied collection remains usable after the store is closed.
                var ret = new X509Certificate2Collection(store.Certificates);
                store.Close();
                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
