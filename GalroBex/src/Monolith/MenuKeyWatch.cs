using System.Net.Sockets;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Monolith
{
    internal sealed class MenuKeyWatch : MonoBehaviour
    {
        private void Update()
        {
            BundleMenu m = BundleMenu.I;
            // Casting to object compares the reference alone, bypassing any overloaded ==
            // operator.
            if ((object)m == null) return;

            if (BundleMenu.EscHeld) BundleMenu.EscTick();

            if (BundleMenu.Opened)
            {
                m.Hold();
                if (BundleMenu.KeyDown(BundleMenu.Key.Value) && !m.Busy) m.Close();
                // Returning keeps the closing key press from reopening the menu below.
                return;
            }

            if (!BundleMenu.KeyDown(BundleMenu.Key.Value) || BundleMenu.GameTyping()) return;
            m.Open();
        }
    }
}
