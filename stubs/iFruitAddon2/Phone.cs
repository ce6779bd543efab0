// Stand-in of the phone add-on (iFruitAddon2), written from this tree's callers; not the real library.
// A phone holds the contacts the code adds. Calling a contact (the code's Call, or a host program's Answer)
// raises its Answered event: Call waits the contact's DialTimeout on the game clock, checked by the phone's
// Update; Answer raises it at once.
//
// Hooks for a host program:
//   CustomiFruit.Phones        every phone the code created.
//   phone.Contacts             the contacts of a phone, in the order added.
//   contact.Answer()           the player calls that contact and it answers now (Answered runs, if Active).
using System;
using System.Collections.Generic;
using GTA;

namespace iFruitAddon2
{
    /// <summary>Handler of <see cref="iFruitContact.Answered"/>.</summary>
    public delegate void ContactAnsweredEvent(iFruitContact contact);

    /// <summary>The icon shown beside a contact.</summary>
    public class ContactIcon
    {
        /// <summary>An icon known by its texture name.</summary>
        public ContactIcon(string name)
        {
            Name = name;
        }

        /// <summary>Texture name.</summary>
        public string Name { get; }
    }

    /// <summary>A contact of the phone.</summary>
    public class iFruitContact
    {
        private int _answerAt = -1;

        /// <summary>Creates a contact.</summary>
        public iFruitContact(string name)
        {
            Name = name;
            Active = true;
        }

        /// <summary>Name shown in the contact list.</summary>
        public string Name { get; set; }

        /// <summary>Milliseconds a call rings before it is answered.</summary>
        public int DialTimeout { get; set; }

        /// <summary>Whether the contact can be called.</summary>
        public bool Active { get; set; }

        /// <summary>Icon shown beside the contact.</summary>
        public ContactIcon Icon { get; set; }

        /// <summary>Index of the contact's icon in the idle phone list.</summary>
        public int IdleIcon { get; set; }

        /// <summary>Raised when a call to the contact is answered.</summary>
        public event ContactAnsweredEvent Answered;

        /// <summary>Calls the contact: it answers after <see cref="DialTimeout"/> (checked by the phone's Update).</summary>
        public void Call()
        {
            if (!Active)
            {
                return;
            }
            _answerAt = Game.GameTime + Math.Max(0, DialTimeout);
        }

        /// <summary>Ends the call or stops the ringing.</summary>
        public void EndCall()
        {
            _answerAt = -1;
        }

        /// <summary>The contact answers now (host hook: the player calls this contact).</summary>
        public void Answer()
        {
            _answerAt = -1;
            if (Active)
            {
                Answered?.Invoke(this);
            }
        }

        internal void Update()
        {
            if (_answerAt >= 0 && Game.GameTime >= _answerAt)
            {
                Answer();
            }
        }
    }

    /// <summary>The contacts of a phone.</summary>
    public class iFruitContactCollection : List<iFruitContact>
    {
    }

    /// <summary>The player's phone with the contacts the code added.</summary>
    public class CustomiFruit
    {
        private static readonly List<CustomiFruit> Created = new List<CustomiFruit>();

        /// <summary>Creates a phone.</summary>
        public CustomiFruit()
        {
            Contacts = new iFruitContactCollection();
            Created.Add(this);
        }

        /// <summary>Every phone the code created.</summary>
        public static IReadOnlyList<CustomiFruit> Phones => Created;

        /// <summary>The contacts, in the order added.</summary>
        public iFruitContactCollection Contacts { get; }

        /// <summary>Runs the phone for a frame: ringing calls whose time came are answered.</summary>
        public void Update()
        {
            foreach (iFruitContact contact in Contacts.ToArray())
            {
                contact.Update();
            }
        }

        /// <summary>Puts the phone away after a delay in milliseconds (ringing calls end).</summary>
        public void Close(int delay)
        {
            foreach (iFruitContact contact in Contacts)
            {
                contact.EndCall();
            }
        }
    }
}
