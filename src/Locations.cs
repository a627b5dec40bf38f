/*
 * Queries TAPI's translate capabilities with lineGetTranslateCaps. If the reported needed size
 * exceeds the buffer sent, it retries with a larger unmanaged buffer, then copies the final result
 * into a managed byte array. The location and calling-card entries are read field by field from
 * offsets in that array. Their variable-length strings are decoded as Unicode, and the results
 * fill a LocationCollection and a CallingCardCollection. The constructor runs GetData at once, so
 * the properties reflect the last GetData call.
 */
namespace Valmebex.ModemComms
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;

    public class Locations
    {
        /// <summary>
        /// Holds the header's CurrentLocationID as last read by GetData.
        /// </summary>
        private int currentLocation;
        private Tapi tapi;
        private LocationCollection locations;
        private CallingCardCollection callingCards;
        private int currentPreferredCardID;

        public Locations(Tapi tapi)
        {
            this.locations = new LocationCollection();
            this.callingCards = new CallingCardCollection();
            this.tapi = tapi;
            // Construction therefore performs the TAPI query, so tapi.hTapi must already be
            // usable; the returned error code is discarded here.
            this.GetData();
        }

        public int CurrentLocation
        {
            get { return this.currentLocation; }
        }

        public int CurrentPreferredCardID
        {
            get { return this.currentPreferredCardID; }
        }

        public LocationCollection LocationList
        {
            get { return this.locations; }
        }

        public Tapi.LineErrReturn GetData()
        {
            // Starting as STRUCTURETOOSMALL only gives lineErr a value before the first call
            // overwrites it.
            Tapi.LineErrReturn lineErr = Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL;
            Tapi.linetranslatecaps translateCaps = new Tapi.linetranslatecaps();
            int translateCapsSize = Marshal.SizeOf(translateCaps);
            // lastDTS tracks the size sent and lastTS the size TAPI said it needs. Setting both to
            // the bare structure size makes the first pass send just the header.
            int lastDTS = translateCapsSize;
            int lastTS = translateCapsSize;
            bool keepGoing = true;
            byte[] boundsArray = null;
            while (keepGoing)
            {
                // For example, if the header is S bytes and TAPI reports NeededSize 1200, the next
                // pass sets TotalSize to 1200 and allocates 1200 bytes. Otherwise TotalSize falls
                // back to the bare structure size.
                if (lastTS - lastDTS > 0) // last try worked but we still didn't get everything!
                {
                    translateCaps.TotalSize = (uint) lastTS;
                }
                else
                {
                    translateCaps.TotalSize = (uint) translateCapsSize;
                }
                // Allocate a new global buffer
                IntPtr allBuff = Marshal.AllocHGlobal(lastTS);
                // Writing the structure into the buffer puts TotalSize at its start, which tells
                // TAPI how much room it may fill.
                Marshal.StructureToPtr(translateCaps, allBuff, true);
                lineErr = TapiAPI.lineGetTranslateCaps(this.tapi.hTapi, 0x00020002, allBuff);

                // Reading the header back picks up NeededSize plus the counts and list offsets
                // used after the loop.
                Marshal.PtrToStructure(allBuff, translateCaps);
                lastDTS = (int) translateCaps.TotalSize;
                // Another pass is needed when the call succeeded but needed more than was sent, or
                // when TAPI reported the structure too small. Any other error ends the loop with
                // whatever the buffer holds.
                lastTS = (int) translateCaps.NeededSize;
                // Still not getting everything?
                keepGoing = (lineErr == Tapi.LineErrReturn.LINEERR_OK && lastTS > lastDTS ||
                    lineErr == Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);

                // The copy covers TotalSize bytes, the same size the final buffer was allocated
                // with.
                if (!keepGoing) // Yes, we have all the data
                {
                    boundsArray = new byte[lastDTS];
                    // Copy the buffer we've got to the bounds byte array
                    Marshal.Copy(allBuff, boundsArray, 0, lastDTS);
                }
                // The buffer is freed on every pass, including after the final copy, so only
                // boundsArray outlives the loop.
                Marshal.FreeHGlobal(allBuff);
            }
            // The collection is replaced only when locations exist. With none, the previous
            // collection is kept, which is the constructor's empty one on the first call. Callers
            // holding an earlier LocationList reference keep the old collection after a
            // replacement.
            if ((int) translateCaps.NumLocations > 0)
            {
                this.locations = new LocationCollection((int) translateCaps.NumLocations);
                this.PopulateLocations(boundsArray, translateCaps, (int) translateCaps.NumLocations);
            }
            // The IDs are read from the header regardless of the error code.
            this.currentLocation = (int) translateCaps.CurrentLocationID;

            // Calling cards follow the same replace-only-when-present rule as locations.
            if ((int) translateCaps.NumCards > 0)
            {
                this.callingCards = new CallingCardCollection((int) translateCaps.NumCards);
                this.PopulateCallingCards(boundsArray, translateCaps, (int) translateCaps.NumCards);
            }
            this.currentPreferredCardID = (int) translateCaps.CurrentPreferredCardID;
            return lineErr;
        }

        /// <summary>
        /// Entries sit back to back starting at LocationListOffset, each 17 four-byte fields (68
        /// bytes). With an offset of 44, the second entry starts at 112. The whole buffer, header
        /// included, is passed because the list offset and every string offset count from its
        /// start.
        /// </summary>
        private void PopulateLocations(byte[] arr, Tapi.linetranslatecaps translateCaps, int numberLocations)
        {
            Location l;
            int offset = (int) translateCaps.LocationListOffset;
            UnicodeEncoding uni = new UnicodeEncoding();
            // A single decoder is reused for every string in every entry.
            Decoder unidecoder = uni.GetDecoder();

            for (int i = 0; i < numberLocations; i++)
            {
                Tapi.LineLocationEntry lEntry = new Tapi.LineLocationEntry();
                // The reads must follow the native entry layout in exact order; a dropped or
                // reordered field shifts every later read.
                lEntry.PermanentLocationID = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LocationNameSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LocationNameOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CountryCode = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CityCodeSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CityCodeOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.PreferredCardID = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LocalAccessCodeSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LocalAccessCodeOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LongDistanceAccessCodeSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.LongDistanceAccessCodeOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.TollPrefixListSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.TollPrefixListOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CountryID = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.Options = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CancelCallWaitingSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                lEntry.CancelCallWaitingOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                l = new Location();
                l.permanentID = lEntry.PermanentLocationID;
                // Each string is taken from the size and offset just read for it, not from the
                // running entry offset.
                l.name = APIUtils.StringFromByteArray(arr, lEntry.LocationNameOffset, lEntry.LocationNameSize, unidecoder);
                l.countryCode = lEntry.CountryCode;
                l.cityCode = APIUtils.StringFromByteArray(arr, lEntry.CityCodeOffset, lEntry.CityCodeSize, unidecoder);
                l.preferredCardID = lEntry.PreferredCardID;
                l.localAccessCode = APIUtils.StringFromByteArray(arr, lEntry.LocalAccessCodeOffset, lEntry.LocalAccessCodeSize, unidecoder);
                l.longDistanceAccessCode = APIUtils.StringFromByteArray(arr, lEntry.LongDistanceAccessCodeOffset, lEntry.LongDistanceAccessCodeSize, unidecoder);
                l.tollPrefixList = APIUtils.StringFromByteArray(arr, lEntry.TollPrefixListOffset, lEntry.TollPrefixListSize, unidecoder);
                l.countryID = lEntry.CountryID;
                l.options = lEntry.Options;
                l.cancelCallWaiting = APIUtils.StringFromByteArray(arr, lEntry.CancelCallWaitingOffset, lEntry.CancelCallWaitingSize, unidecoder);
                // Locations are appended in the order they appear in the buffer.
                this.locations.Add(l);
            }
        }

        /// <summary>
        /// Card entries are read the same way from CardListOffset, but each has 11 four-byte fields
        /// (44 bytes). With an offset of 500, the second card begins at 544.
        /// </summary>
        private void PopulateCallingCards(byte[] arr, Tapi.linetranslatecaps translateCaps, int numberCallingCards)
        {
            CallingCard c;
            int offset = (int) translateCaps.CardListOffset;
            UnicodeEncoding uni = new UnicodeEncoding();
            Decoder unidecoder = uni.GetDecoder();
            for (int i = 0; i < numberCallingCards; i++)
            {
                Tapi.LineCardEntry cEntry = new Tapi.LineCardEntry();

                cEntry.PermanentCardID = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.CardNameSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.CardNameOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.CardNumberDigits = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.SameAreaRuleSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.SameAreaRuleOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.LongDistanceRuleSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.LongDistanceRuleOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.InternationalRuleSize = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.InternationalRuleOffset = BitConverter.ToInt32(arr, offset);
                offset += 4;
                cEntry.Options = BitConverter.ToInt32(arr, offset);
                offset += 4;
                c = new CallingCard();
                c.permanentCardID = cEntry.PermanentCardID;
                c.name = APIUtils.StringFromByteArray(arr, cEntry.CardNameOffset, cEntry.CardNameSize, unidecoder);
                c.numberDigits = cEntry.CardNumberDigits;
                c.sameAreaDialingRule = APIUtils.StringFromByteArray(arr, cEntry.SameAreaRuleOffset, cEntry.SameAreaRuleSize, unidecoder);
                c.longDistanceDialingRule = APIUtils.StringFromByteArray(arr, cEntry.LongDistanceRuleOffset, cEntry.LongDistanceRuleSize, unidecoder);
                c.internationalDialingRule = APIUtils.StringFromByteArray(arr, cEntry.InternationalRuleOffset, cEntry.InternationalRuleSize, unidecoder);
                // The raw Options integer is cast to the flag enum without checking its bits.
                c.options = (Tapi.LineCardOption)cEntry.Options;
                // Cards are appended in buffer order to the collection created in GetData.
                this.callingCards.Add(c);
            }
        }
    }
}
