/*
 * Holds one RSA public key as a .NET XML key string for the licensing code.
 */
namespace BelbeZa.Haushaltsplan.Licensing {
    public static class ProductKey {
        /// <summary>
        /// Only the modulus and exponent are present, so this key can verify signatures or encrypt,
        /// but it cannot sign or decrypt.
        /// </summary>
        public const string Xml = "<RSAKeyValue><Modulus>zXrDB/znDwD/y7dckfLXqxeU5SJlER/a0RQK21DuPTp3taocxlopiumkp4o3YcbMMAYtkqDtJlLXDJ7D1CX5Y6To/KkmT83yo8c5HaDxAA2qnrEg4Xo3bLJlubTBMD62yVsPUpbWaJep7my+/Jfx588Rx/p8g00XJT53wyhAqfpJ2Yx55jJUIHBIq+dRU3s5PrFhx4f3bSDbqdujUfbSVUxqoPFz/cztrX/mpFADc9a7j25A3ghNVysqkFW/rvplwHLhoUg2A2p+MlB+ZWjVkpxzbX+DF9M98X790rXOwZCA0aqbjxQpa86KOCfWgKUmkgawkPaOe9PzyzxsMAVGYupNu5ex9zP2L0ekIliY5pLHFTQTQh2lDeTHiL2Pak2SBburjLB/iBKmigTpv3CQWZsN6OV6TFps7UGO8NkNrIlpDb9wLoXdKzpkP81lD3tk4WpIewEqu9QGRV4/haY/exrKhMTkO7C8nwgWJ0lt1WqPnCV8cMas/Wt/OJpqVIvx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; 
    }
}
