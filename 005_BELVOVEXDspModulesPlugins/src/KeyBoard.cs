/*
 * Turns the computer keyboard into a MIDI note source for a chosen VST module. Init builds a table
 * that gives each key of four keyboard rows a semitone step. Process polls those keys on every
 * 200th call and sends note-on or note-off whenever a key's pressed state changes. NoteOn, NoteOff
 * and SetProgram build 4-byte MIDI messages and hand them to the VST through Trigger, which queues
 * them for the plugin's own Process. The target VST is chosen by name through Source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using BELVOVEX.Dsp.Modules.Core;
using System.Windows.Forms;
using System.Windows.Input;

namespace BELVOVEX.Dsp.Modules.Plugins
{
    [Serializable]
    public class KeyBoard:Module, IEnable
    {
        /// <summary>
        /// Pressed state per key, indexed by Key enum value; a note-on is sent only on a
        /// false-to-true change and a note-off only on true-to-false.
        /// </summary>
        public bool[] keystatus;
        /// <summary>
        /// Semitone step above offset for each key, indexed by Key value; keys outside the scanned
        /// rows stay 0.
        /// </summary>
        public byte[] keypitch;

        /// <summary>
        /// Rows scanned by Process; the static constructor puts only K1 to K4 into it.
        /// </summary>
        static Key[][] KK;
        static Key[] K1 = new Key[] { Key.Oem3, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9, Key.D0, Key.OemMinus, Key.OemPlus, Key.Back };        
        static Key[] K2 = new Key[] { Key.Q, Key.W, Key.E, Key.R, Key.T, Key.Y, Key.U, Key.I, Key.O, Key.P, Key.Oem4, Key.Oem6 };
        static Key[] K3 = new Key[] { Key.A, Key.S, Key.D, Key.F, Key.G, Key.H, Key.J, Key.K, Key.L, Key.Oem1, Key.Oem7, Key.Oem5 };
        static Key[] K4 = new Key[] { Key.Z, Key.X, Key.C, Key.V, Key.B, Key.N, Key.M, Key.OemComma, Key.OemPeriod, Key.Oem2 };
        static Key[] K5 = new Key[] { Key.Decimal, Key.NumPad0, Key.NumPad1, Key.NumPad2, Key.NumPad3, Key.NumPad4, Key.NumPad5, Key.NumPad6, Key.NumPad7, Key.NumPad8, Key.NumPad9, Key.Divide, Key.Multiply, Key.Subtract, Key.Add, Key.Return };

        /// <summary>
        /// Base MIDI note added to every key's step; Process sets it to 36 before each scan.
        /// </summary>
        private byte offset;

        [Browsable(false)]
        public VST var
        {
            get;
            private set;
        }

        [TypeConverter(typeof(VstPluginTypeConverter))]
        public string Source
        {
            get
            {

                // Empty string when no VST is chosen.
                return (var == null) ? "" : var.Name;
            }
            // Picks the first VST in Container whose Name equals value. Name is the plugin's
            // effect name set by VST.Load, so two modules hosting the same plugin resolve to the
            // first one. When no name matches, var is cleared.
            set
            {
                lock (GlobalLocker)
                {
                    VST v = null;
                    foreach (var m in Container)
                    {
                        v = m as VST;
                        if (v != null && v.Name == value)
                        {
                            var = v;
                            return;
                        }
                    }
                    var = null;
                }
            }
        }

        public bool Enabled { get; set; } = true;

        static KeyBoard()
        {
            KK = new Key[][] { K1, K2, K3, K4 };
        }

        public KeyBoard()
            : base(0, 0, null)
        {
            GUI.Mode = ControlMode.Form;
            Init();
        }

        public override void Init()
        {
            // Both arrays are indexed directly by Key value, so they are sized by enum value
            // rather than by key count.
            keystatus = new bool[0xAD];
            keypitch = new byte[0xAD];
            // The steps interleave the rows so that each step down or right goes up one semitone:
            // with offset 36, D1 gives 36, Q 37, A 38, Z 39, D2 40, W 41. The first K1 key gets
            // -4, which wraps to byte 252, and 36 + 252 wraps to 32.
            for (int i = 0; i < K1.Length; i++)
            {
                keypitch[(int)K1[i]] = (byte)(i * 4 - 4);
            }
            for (int i = 0; i < K2.Length; i++)
            {
                keypitch[(int)K2[i]] = (byte)(i * 4 + 1);
            }
            for (int i = 0; i < K3.Length; i++)
            {
                keypitch[(int)K3[i]] = (byte)(i * 4 + 2);
            }
            for (int i = 0; i < K4.Length; i++)
            {
                keypitch[(int)K4[i]] = (byte)(i * 4 + 3);
            }
        }
        public override void Dispose()
        {

        }
        int skipcounter=0;
        public override void Process()
        {
            if (!Enabled) return;


            // Keys are read only on every 200th call, and the counter returns to 0 after each
            // scan.
            skipcounter++;
            if (skipcounter < 200) return;
            else skipcounter = 0;


            // While either Ctrl key is held, the whole scan is skipped, so keys pressed or
            // released in the meantime change no state until Ctrl is let go.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) return;
            // Any exception ends this scan silently, and keys already marked as pressed stay
            // marked.
            try
            {
                offset = 36;

                foreach (var row in KK)
                {
                    foreach (var key in row)
                    {
                        // Byte arithmetic wraps modulo 256; a result of 0 is not played.
                        var pitch = (byte)(offset + keypitch[(byte)key]);
                        if (pitch != 0)
                        {
                            if (Keyboard.IsKeyDown(key))
                            {

                                if (!keystatus[(int)key])
                                {
                                    keystatus[(int)key] = true;
                                    NoteOn(pitch);
                                }

                            }
                            else
                            {
                                if (keystatus[(int)key])
                                {
                                    keystatus[(int)key] = false;
                                    // The pitch is recomputed here and matches the note-on, since
                                    // offset is always 36 during a scan.
                                    NoteOff(pitch);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        public void SetProgram(byte program)
        {
            // 0xC0 is a MIDI program change on channel 1, and the trailing zeros pad it to the
            // same 4-byte form NoteOn uses; nothing is sent while no VST is chosen.
            var m = new byte[] { 0xC0, program, 0, 0 };
            if (var != null)
            {
                var.Trigger(m);
            }
        }
        public bool DrumsMode { get; set; } = false;
        public void NoteOn(byte pitch)
        {
            var m = new byte[4];
            // 0x99 is note-on on MIDI channel 10, the usual drum channel, and 0x90 is note-on on
            // channel 1; velocity is fixed at 100.
            if (DrumsMode)
                m[0] = 0x99;
            else
                m[0] = 0x90;

            m[1] = pitch;
            m[2] = 100;
            m[3] = 0;

            // Trigger only queues the bytes; the VST passes them to the plugin on its next Process
            // call and drops them if no plugin is loaded.
            if (var != null)
            {
                var.Trigger(m);
            }
        }

        public void NoteOff(byte pitch)
        {
            var m = new byte[4];
            // 0x89 and 0x80 are note-off on channel 10 or channel 1, sent with release velocity
            // 127.
            if (DrumsMode)
                m[0] = 0x89;
            else
                m[0] = 0x80;
            m[1] = pitch;
            m[2] = 127;
            m[3] = 0;

            if (var != null)
            {
                var.Trigger(m);
            }
        }

        public override bool ShowDialog(object owner)
        {
            // One window per module: an already open window is brought to the front instead of
            // creating a second one.
            if (GUI.Control != null)
            {
                (GUI.Control as Control).BringToFront();
                return true;
            }

            var f = new FormKeyBoard();
            // The form becomes an MDI child only when owner is a Form; otherwise MdiParent is set
            // to null.
            f.MdiParent = owner as Form;
            f.Module = this;
            GUI.Control = f;
            f.Show();
            return true;
        }
    }
}
