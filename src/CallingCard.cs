/*
 * Holds read-only data for one calling card and an untyped list of such cards. CallingCard exposes
 * its values only through getters, so its internal fields can be set only from within the
 * assembly. CallingCardCollection keeps the cards in an ArrayList and hands them out as an
 * enumeration or as a typed array.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Valmebex.ModemComms;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// The CallingCard Class wraps the TAPI LINECARDENTRY struct. A Linecard object is
	/// obtained from a LineCardCollection Instance.
	/// </summary>
	public class CallingCard
	{
		/// <summary>
		/// These defaults stand until assembly code sets the fields: zero for the numbers and
		/// options, empty strings for the name and the dialing rules.
		/// </summary>
		internal int   permanentCardID       =0;
		internal string  name                =string.Empty;
		internal int   numberDigits          =0;
		internal string  sameAreaDialingRule =string.Empty;
		internal string  longDistanceDialingRule=string.Empty;
		internal string  internationalDialingRule=string.Empty;
		internal Tapi.LineCardOption options =0;

		public CallingCard()
		{

		}

		public int PermanentCardID
		{
			get 
			{
				return permanentCardID;
			}
		}
		public string Name
		{
			get 
			{
				return name;
			}
		}
		public int NumberDigits
		{
			get 
			{
				return numberDigits;
			}
		}
		public string SameAreaDialingRule
		{
			get 
			{
				return sameAreaDialingRule;
			}
		}
		public string LongDistanceDialingRule
		{
			get 
			{
				return longDistanceDialingRule;
			}
		}
		public string InternationalDialingRule
		{
			get 
			{
				return internationalDialingRule;
			}
		}
		public Tapi.LineCardOption Options
		{
			get 
			{
				return options;
			}
		}
	}
	/// <summary>
	/// Collection of Linecards obtained as result of methods of the TapiAPI class
	/// </summary>
	public sealed class CallingCardCollection: IEnumerable
	{
		private ArrayList callingCards; 
		internal CallingCardCollection()
		{
			callingCards = new ArrayList();
		}
		/// <summary>
		/// The count only presizes the underlying list; Count still starts at zero.
		/// </summary>
		internal CallingCardCollection(int numberCallingCards)
		{
			callingCards = new ArrayList(numberCallingCards);
		}
		public IEnumerator GetEnumerator()
		{
			return callingCards.GetEnumerator();
		}

		public void Add(CallingCard callingCard)
		{
			callingCards.Add(callingCard);
		}

		public int Count
		{
			get
			{
				return callingCards.Count;
			}
		}

		public void Clear()
		{
			callingCards.Clear();
		}

		public void Remove(CallingCard callingCard)
		{
			// Removes only the first matching entry, compared with Equals, which CallingCard
			// leaves as reference equality; a card that is not in the list is ignored.
			callingCards.Remove(callingCard);
		}

		public bool Contains(CallingCard callingCard)
		{
			return callingCards.Contains(callingCard);
		}
		
		/// <summary>
		/// Returns a snapshot, so later Add or Remove calls do not change an array already handed
		/// out.
		/// </summary>
		public CallingCard[] ToArray()
		{
			return (CallingCard[])callingCards.ToArray(typeof(CallingCard));
		}
	}
}
