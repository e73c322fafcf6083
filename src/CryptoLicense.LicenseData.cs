/*
 * Packs the license's fields into one byte array. It starts with a four-byte flags word taken from
 * optionsInitialized, then writes each field whose flag bit is set, in a fixed order, and a second
 * flag byte taken from nextVariable extends the layout at the tail. HideServer makes two passes
 * over the same flags: the first adds up the byte count and prepares the variable-length pieces,
 * the second allocates the result and copies every piece in at a running offset. The first pass
 * also changes optionsInitialized and nextVariable, so the flags word written at the front
 * describes the layout that follows it. When the dataToken bit is set, the method calls itself
 * once to get a header from which that token is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LogicNP.CryptoLicensing.NetStandard;

namespace LogicNP.CryptoLicensing {
    public partial class CryptoLicense
    {

        /// <summary>
        /// Returns the packed record. The size pass and the write pass must stay in step: every
        /// byte counted for a set flag must be written under the same flag, or the result ends with
        /// unused bytes or a copy runs past the end. A new field needs both a size step and a write
        /// step under the same bit, placed in the write pass at the position readers expect.
        /// </summary>
        internal byte[] HideServer() {

            // Holds the length-prefixed UTF-8 bytes of urlInstance once the step further down
            // builds them. It is written either in the main section under lineCount or at the tail
            // under a nextVariable bit.
            byte[] filteredNameIdLen = AssemblyLayout.filterList;
            // Running byte count; it starts at four for the flags word that opens every result.
            int targetTypesDataSiteLength = 4;
            // Each size step tests a bit and adds that field's encoded width, and setting the bit
            // again leaves the flags unchanged. Here categoryCount takes four bytes.
            if ((this.optionsInitialized & ActivatorToken.userDataInitialized) != 0) {
                this.optionsInitialized |= ActivatorToken.userDataInitialized;
                targetTypesDataSiteLength += 4;
            }

            // The data token is derived from a serialization of this same license, so it is
            // computed on demand by a nested call. This block runs only while urlDisposed is
            // clear.
            if ((this.optionsInitialized & ActivatorToken.dataToken) != 0 && (this.optionsInitialized & ActivatorToken.urlDisposed) == 0) {
                // Saved so the flags can be put back after the nested call has run with a
                // different set of bits.
                var filterListMask = this.optionsInitialized;
                // Each mask keeps only the bits it lists, and together the two masks drop
                // parentGenerator and dataToken. Clearing dataToken keeps the nested call out of
                // this block, so the recursion stops after one level.
                this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
                this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri | ActivatorToken.currentNames;
                // The nested serialization carries currentContainer, so its flags word differs
                // from the outer record in that bit.
                this.optionsInitialized |= ActivatorToken.currentContainer;
                // Once built, the token is kept in the field and reused, so the nested call runs
                // only while dataToken is null.
                if (this.dataToken == null) {
                    byte[] header = this.HideServer();
                    // NavigateEmulator combines fontList with the nested header to produce the
                    // token bytes that are later copied into the result.
                    this.dataToken = EmulatorOptions.NavigateEmulator(this.fontList, header);
                }
                // Restores the caller's flags, which discards any bit changes the nested call made
                // to optionsInitialized. Changes it made to other fields, such as nextVariable or
                // reasonEnabled, stay.
                this.optionsInitialized = filterListMask | ActivatorToken.dataToken;
                // The token is copied raw with no length prefix, so its width is just its length.
                targetTypesDataSiteLength += this.dataToken.Length;
            }
            // A FileTime value of eight bytes; syncObjectInstance under cancelInstance takes the
            // same width.
            if ((this.optionsInitialized & ActivatorToken.optionsInitialized) != 0) {
                this.optionsInitialized |= ActivatorToken.optionsInitialized;
                targetTypesDataSiteLength += 8;
            }
            if ((this.optionsInitialized & ActivatorToken.cancelInstance) != 0) {
                this.optionsInitialized |= ActivatorToken.cancelInstance;
                targetTypesDataSiteLength += 8;
            }
            if ((this.optionsInitialized & ActivatorToken.nextVariable) != 0) {
                this.optionsInitialized |= ActivatorToken.nextVariable;
                // dataMap is stored with a two-byte length prefix, hence its length plus two.
                targetTypesDataSiteLength += (this.dataMap.Length + 2);
            }
            // Runs only when PublishEmulator returns false for urlInstance; the same helper
            // decides below whether the assembly name and public key token are included.
            if (!WindowInfo.PublishEmulator(this.urlInstance)) {
                var reasonEnabledReturnValue = Encoding.UTF8.GetBytes(this.urlInstance);
                byte[] reasonEnabledReturnValueLen = AssemblyLayout.filterList;
                // Strings of up to 65535 encoded bytes get a two-byte prefix and go under
                // lineCount in the main section. Longer ones get a four-byte prefix and move to
                // the tail by setting a bit in nextVariable. For example, a 10-byte string becomes
                // 12 bytes, and a 70000-byte string becomes 70004.
                if (reasonEnabledReturnValue.Length > ushort.MaxValue) {
                    reasonEnabledReturnValueLen = BitConverter.GetBytes((uint)reasonEnabledReturnValue.Length);
                    // This bit makes nextVariable nonzero, which later forces the currentNames
                    // extension byte, so this step must come before that check.
                    this.nextVariable |= PathSettings.optionsInitialized;
                } else {
                    reasonEnabledReturnValueLen = BitConverter.GetBytes((ushort)reasonEnabledReturnValue.Length);
                    this.optionsInitialized |= ActivatorToken.lineCount;
                }
                // The buffer is sized for prefix plus text, and the prefix is copied first so a
                // reader can tell where the text ends.
                filteredNameIdLen = DirectoryAttribute.DisposeAddin(reasonEnabledReturnValue.Length + reasonEnabledReturnValueLen.Length);
                reasonEnabledReturnValueLen.CopyTo(filteredNameIdLen, 0);
                reasonEnabledReturnValue.CopyTo(filteredNameIdLen, reasonEnabledReturnValueLen.Length);
                targetTypesDataSiteLength += filteredNameIdLen.Length;
            }
            // These fixed-width fields take two bytes each, except the activeColor one, which
            // takes one.
            if ((this.optionsInitialized & ActivatorToken.optionsDisposed) != 0) {
                this.optionsInitialized |= ActivatorToken.optionsDisposed;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.previousUserData) != 0) {
                this.optionsInitialized |= ActivatorToken.previousUserData;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.idCount) != 0) {
                this.optionsInitialized |= ActivatorToken.idCount;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.filterInitialized) != 0) {
                this.optionsInitialized |= ActivatorToken.filterInitialized;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.activeColor) != 0) {
                this.optionsInitialized |= ActivatorToken.activeColor;
                targetTypesDataSiteLength += 1;
            }
            if ((this.optionsInitialized & ActivatorToken.childPropStore) != 0) {
                this.optionsInitialized |= ActivatorToken.childPropStore;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.childId) != 0) {
                this.optionsInitialized |= ActivatorToken.childId;
                targetTypesDataSiteLength += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.previousPropStore) != 0) {
                this.optionsInitialized |= ActivatorToken.previousPropStore;
                targetTypesDataSiteLength += 2;
            }
            // Holds the assembly-identity sub-record built below; it is written only when
            // categoryCount is set.
            var keyNameAttrReturnValue = AssemblyLayout.filterList;
            if ((this.optionsInitialized & ActivatorToken.categoryCount) != 0) {
                this.optionsInitialized |= ActivatorToken.categoryCount;
                // reasonEnabled is rebuilt on each call as a mask of which parts of firstUrl are
                // present. Its low byte leads the sub-record so a reader knows which parts follow.
                this.reasonEnabled = NetworkHelper.filterList;
                if (this.firstUrl != null) {
                    // The name is included only when PublishEmulator returns false for it.
                    if (!WindowInfo.PublishEmulator(this.firstUrl.Name)) {
                        this.reasonEnabled |= NetworkHelper.userDataInitialized;
                    }
                    // Undefined version parts read as -1, so the range checks keep only defined
                    // components. For a version of 1.2, only the major and minor bits are set.
                    if (this.firstUrl.Version.Major < int.MaxValue) {
                        if (this.firstUrl.Version.Major >= 0) {
                            this.reasonEnabled |= NetworkHelper.parentGenerator;
                        }
                    }

                    if (this.firstUrl.Version.Minor < int.MaxValue) {
                        if (this.firstUrl.Version.Minor >= 0) {
                            this.reasonEnabled |= NetworkHelper.currentContainer;
                        }
                    }

                    if (this.firstUrl.Version.Build < int.MaxValue) {
                        if (this.firstUrl.Version.Build >= 0) {
                            this.reasonEnabled |= NetworkHelper.fontList;
                        }
                    }
                    if (this.firstUrl.Version.Revision < int.MaxValue) {
                        if (this.firstUrl.Version.Revision >= 0) {
                            this.reasonEnabled |= NetworkHelper.dataToken;
                        }
                    }
                    // The public key token bit uses the same helper test as the name.
                    if (!WindowInfo.PublishEmulator((Array)this.firstUrl.GetPublicKeyToken())) {
                        this.reasonEnabled |= NetworkHelper.cancelInstance;
                    }
                }
                // BinaryWriter writes the name with its own variable-length prefix and each
                // version part as a four-byte int, but writes the token as raw bytes with no
                // length of its own. With name "Abc", version 1.2 and an 8-byte token, the
                // sub-record is 1 + 4 + 4 + 4 + 8 = 21 bytes.
                var ms = new System.IO.MemoryStream();
                var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8);
                bw.Write((byte)this.reasonEnabled);
                if ((this.reasonEnabled & NetworkHelper.userDataInitialized) != 0) {
                    bw.Write(this.firstUrl.Name);
                }
                if ((this.reasonEnabled & NetworkHelper.parentGenerator) != 0) {
                    bw.Write(this.firstUrl.Version.Major);
                }
                if ((this.reasonEnabled & NetworkHelper.currentContainer) != 0) {
                    bw.Write(this.firstUrl.Version.Minor);
                }
                if ((this.reasonEnabled & NetworkHelper.fontList) != 0) {
                    bw.Write(this.firstUrl.Version.Build);
                }
                if ((this.reasonEnabled & NetworkHelper.dataToken) != 0) {
                    bw.Write(this.firstUrl.Version.Revision);
                }
                if ((this.reasonEnabled & NetworkHelper.cancelInstance) != 0) {
                    var baNameReturnValue = this.firstUrl.GetPublicKeyToken();
                    // A null token is replaced by a zero-size buffer, so only its bit and no bytes
                    // record it.
                    if (baNameReturnValue == null) {
                        baNameReturnValue = DirectoryAttribute.DisposeAddin(0);
                    }
                    bw.Write(baNameReturnValue);
                }
                // ToArray copies out the bytes written so far; closing the writer afterwards also
                // closes the memory stream.
                keyNameAttrReturnValue = ms.ToArray();
                targetTypesDataSiteLength += keyNameAttrReturnValue.Length;
                bw.Close();
            }
            var responseNameReturnValue = AssemblyLayout.filterList;
            if ((this.optionsInitialized & ActivatorToken.containerInitialized) != 0) {
                this.optionsInitialized |= ActivatorToken.containerInitialized;
                // currentHandler is stored as UTF-8 with a two-byte length prefix, the same shape
                // used for reasonHeader and logInitialized below. A five-byte name yields seven
                // bytes.
                var utf8Filter_TypeName_OriginalNameBytes = Encoding.UTF8.GetBytes(this.currentHandler);
                byte[] nameLenBytes = BitConverter.GetBytes((ushort)utf8Filter_TypeName_OriginalNameBytes.Length);
                responseNameReturnValue = DirectoryAttribute.DisposeAddin(utf8Filter_TypeName_OriginalNameBytes.Length + 2);
                nameLenBytes.CopyTo(responseNameReturnValue, 0);
                utf8Filter_TypeName_OriginalNameBytes.CopyTo(responseNameReturnValue, 2);
                targetTypesDataSiteLength += responseNameReturnValue.Length;
            }
            // captionToken takes a one-byte length prefix plus its bytes.
            if ((this.optionsInitialized & ActivatorToken.urlInstance) != 0) {
                this.optionsInitialized |= ActivatorToken.urlInstance;
                targetTypesDataSiteLength += this.captionToken.Length + 1;
            }
            // containerInitialized is stored as its raw Ticks count in eight bytes, unlike the
            // FileTime encoding used for the other date fields.
            if ((this.optionsInitialized & ActivatorToken.logAvailable) != 0) {
                this.optionsInitialized |= ActivatorToken.logAvailable;
                targetTypesDataSiteLength += 8;
            }
            var bufferReturnValue = AssemblyLayout.filterList;
            if ((this.optionsInitialized & ActivatorToken.urlDisposed) != 0) {
                this.optionsInitialized |= ActivatorToken.urlDisposed;
                var excludedAssembliesAttrReturnValueBytes = Encoding.UTF8.GetBytes(this.reasonHeader);
                byte[] excludedAssembliesAttrReturnValueLen = BitConverter.GetBytes((ushort)excludedAssembliesAttrReturnValueBytes.Length);
                bufferReturnValue = DirectoryAttribute.DisposeAddin(excludedAssembliesAttrReturnValueBytes.Length + 2);
                excludedAssembliesAttrReturnValueLen.CopyTo(bufferReturnValue, 0);
                excludedAssembliesAttrReturnValueBytes.CopyTo(bufferReturnValue, 2);
                targetTypesDataSiteLength += bufferReturnValue.Length;
            }
            // activeCaption takes four bytes.
            if ((this.optionsInitialized & ActivatorToken.propStoreDisposed) != 0) {
                this.optionsInitialized |= ActivatorToken.propStoreDisposed;
                targetTypesDataSiteLength += 4;
            }
            // The cancelInstance byte is present only when that value is nonzero; otherwise the
            // parentUri bit is cleared so a reader does not expect it. The flags word is written
            // after this, so it reflects the choice.
            if (this.cancelInstance != 0) {
                this.optionsInitialized |= ActivatorToken.parentUri;
                targetTypesDataSiteLength += 1;
            } else {
                // This mask lists every bit except parentUri.
                this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.currentNames;
            }
            // Same pattern for nextVariable under currentNames. The tail fields below depend on
            // bits of nextVariable itself rather than on optionsInitialized.
            if (this.nextVariable != 0) {
                this.optionsInitialized |= ActivatorToken.currentNames;
                targetTypesDataSiteLength += 1;
            } else {
                // This mask lists every bit except currentNames.
                this.optionsInitialized &= ActivatorToken.userDataInitialized | ActivatorToken.parentGenerator | ActivatorToken.currentContainer | ActivatorToken.dataToken | ActivatorToken.optionsInitialized | ActivatorToken.cancelInstance | ActivatorToken.nextVariable | ActivatorToken.lineCount | ActivatorToken.optionsDisposed | ActivatorToken.idCount | ActivatorToken.previousUserData | ActivatorToken.filterInitialized | ActivatorToken.firstNames | ActivatorToken.activeColor | ActivatorToken.childPropStore | ActivatorToken.childId | ActivatorToken.previousPropStore | ActivatorToken.logID | ActivatorToken.captionToken | ActivatorToken.categoryCount | ActivatorToken.idEnabled | ActivatorToken.syncObjectInstance | ActivatorToken.containerInitialized | ActivatorToken.urlInstance | ActivatorToken.dataMap | ActivatorToken.childTimer | ActivatorToken.logAvailable | ActivatorToken.urlDisposed | ActivatorToken.activeQuery | ActivatorToken.propStoreDisposed | ActivatorToken.parentUri;
            }
            // The tail sections are a FileTime for childVersion, valuesInstance with a two-byte
            // length, and logInitialized as length-prefixed UTF-8.
            if ((this.nextVariable & PathSettings.parentGenerator) != 0) {
                targetTypesDataSiteLength += 8;
            }

            if ((this.nextVariable & PathSettings.currentContainer) != 0) {
                targetTypesDataSiteLength += this.valuesInstance.Length + 2;
            }

            var nameReturnValue2 = AssemblyLayout.filterList;
            if ((this.nextVariable & PathSettings.fontList) != 0) {
                var originalNameReturnValueBytes = Encoding.UTF8.GetBytes(this.logInitialized);
                byte[] originalNameReturnValueLen = BitConverter.GetBytes((ushort)originalNameReturnValueBytes.Length);
                nameReturnValue2 = DirectoryAttribute.DisposeAddin(originalNameReturnValueBytes.Length + 2);
                originalNameReturnValueLen.CopyTo(nameReturnValue2, 0);
                originalNameReturnValueBytes.CopyTo(nameReturnValue2, 2);
                targetTypesDataSiteLength += nameReturnValue2.Length;
            }

            // The buffer is allocated at the total computed above, and iResult advances by each
            // piece's width as it is copied.
            var result = DirectoryAttribute.DisposeAddin(targetTypesDataSiteLength);
            int iResult = 0;
            // The flags word goes first, after every bit change above, in the byte order
            // BitConverter produces on this platform.
            BitConverter.GetBytes((uint)this.optionsInitialized).CopyTo(result, iResult);
            iResult += 4;
            if ((this.optionsInitialized & ActivatorToken.userDataInitialized) != 0) {
                BitConverter.GetBytes((int)this.categoryCount).CopyTo(result, iResult);
                iResult += 4;
            }
            if ((this.optionsInitialized & ActivatorToken.optionsInitialized) != 0) {
                // ToFileTime throws for times earlier than the file-time epoch.
                BitConverter.GetBytes(this.idEnabled.ToFileTime()).CopyTo(result, iResult);
                iResult += 8;
            }
            if ((this.optionsInitialized & ActivatorToken.cancelInstance) != 0) {
                BitConverter.GetBytes(this.syncObjectInstance.ToFileTime()).CopyTo(result, iResult);
                iResult += 8;
            }
            if ((this.optionsInitialized & ActivatorToken.nextVariable) != 0) {
                // The length prefix is written as a signed short, matching the two bytes counted
                // in the size pass.
                BitConverter.GetBytes((short)this.dataMap.Length).CopyTo(result, iResult);
                iResult += 2;
                this.dataMap.CopyTo(result, iResult);
                iResult += this.dataMap.Length;
            }
            if ((this.optionsInitialized & ActivatorToken.optionsDisposed) != 0) {
                BitConverter.GetBytes(this.childPropStore).CopyTo(result, iResult);
                iResult += 2;
            }
            // The write order here is optionsDisposed, idCount, then previousUserData, unlike the
            // size-pass order. Only the total matters there, but this order is what readers see.
            if ((this.optionsInitialized & ActivatorToken.idCount) != 0) {
                BitConverter.GetBytes(this.childId).CopyTo(result, iResult);
                iResult += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.previousUserData) != 0) {
                BitConverter.GetBytes(this.previousPropStore).CopyTo(result, iResult);
                iResult += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.filterInitialized) != 0) {
                BitConverter.GetBytes(this.logID).CopyTo(result, iResult);
                iResult += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.activeColor) != 0) {
                // One byte, taken from filterInitialized by a cast.
                result[iResult] = (byte)this.filterInitialized;
                iResult += 1;
            }
            if ((this.optionsInitialized & ActivatorToken.childPropStore) != 0) {
                BitConverter.GetBytes(this.firstNames).CopyTo(result, iResult);
                iResult += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.childId) != 0) {
                BitConverter.GetBytes(this.activeColor).CopyTo(result, iResult);
                iResult += 2;
            }
            if ((this.optionsInitialized & ActivatorToken.previousPropStore) != 0) {
                BitConverter.GetBytes(this.previousUserData).CopyTo(result, iResult);
                iResult += 2;
            }

            // Variable-length pieces follow the fixed-width fields, starting with urlInstance in
            // its short form.
            if ((this.optionsInitialized & ActivatorToken.lineCount) != 0) {
                filteredNameIdLen.CopyTo(result, iResult);
                iResult += filteredNameIdLen.Length;
            }
            // The extra null and length test means an unset or empty token writes nothing.
            if ((this.optionsInitialized & ActivatorToken.dataToken) != 0 && this.dataToken != null && this.dataToken.Length > 0) {
                dataToken.CopyTo(result, iResult);
                iResult += dataToken.Length;
            }
            // Copies the assembly sub-record prepared in the size pass.
            if ((this.optionsInitialized & ActivatorToken.categoryCount) != 0) {
                keyNameAttrReturnValue.CopyTo(result, iResult);
                iResult += keyNameAttrReturnValue.Length;
            }
            if ((this.optionsInitialized & ActivatorToken.containerInitialized) != 0) {
                responseNameReturnValue.CopyTo(result, iResult);
                iResult += responseNameReturnValue.Length;
            }
            if ((this.optionsInitialized & ActivatorToken.urlInstance) != 0) {
                // One length byte, then the captionToken bytes themselves.
                result[iResult] = (byte)this.captionToken.Length;
                iResult++;
                this.captionToken.CopyTo(result, iResult);
                iResult += this.captionToken.Length;
            }
            if ((this.optionsInitialized & ActivatorToken.logAvailable) != 0) {
                BitConverter.GetBytes(this.containerInitialized.Ticks).CopyTo(result, iResult);
                iResult += 8;
            }
            if ((this.optionsInitialized & ActivatorToken.urlDisposed) != 0) {
                bufferReturnValue.CopyTo(result, iResult);
                iResult += bufferReturnValue.Length;
            }
            if ((this.optionsInitialized & ActivatorToken.propStoreDisposed) != 0) {
                BitConverter.GetBytes(this.activeCaption).CopyTo(result, iResult);
                iResult += 4;
            }
            // The two extension bytes end the main section, cancelInstance then nextVariable, each
            // present only when its value was nonzero.
            if ((this.optionsInitialized & ActivatorToken.parentUri) != 0) {
                result[iResult] = (byte)this.cancelInstance;
                iResult += 1;
            }
            if ((this.optionsInitialized & ActivatorToken.currentNames) != 0) {
                result[iResult] = (byte)this.nextVariable;
                iResult += 1;
            }
            // Tail sections keyed on nextVariable bits, in the same order as they were sized.
            if ((this.nextVariable & PathSettings.parentGenerator) != 0) {
                BitConverter.GetBytes(this.childVersion.ToFileTime()).CopyTo(result, iResult);
                iResult += 8;
            }

            if ((this.nextVariable & PathSettings.currentContainer) != 0) {
                BitConverter.GetBytes((short)this.valuesInstance.Length).CopyTo(result, iResult);
                iResult += 2;
                this.valuesInstance.CopyTo(result, iResult);
                iResult += this.valuesInstance.Length;
            }

            if ((this.nextVariable & PathSettings.fontList) != 0) {
                nameReturnValue2.CopyTo(result, iResult);
                iResult += nameReturnValue2.Length;
            }
            // A urlInstance longer than 65535 bytes lands here, with its four-byte prefix, as the
            // final piece.
            if ((this.nextVariable & PathSettings.optionsInitialized) != 0) {
                filteredNameIdLen.CopyTo(result, iResult);
                iResult += filteredNameIdLen.Length;
            }

            // This array is also the header that the nested call hands to NavigateEmulator when
            // the data token is first built.
            return result;
        }
        
    }
}
