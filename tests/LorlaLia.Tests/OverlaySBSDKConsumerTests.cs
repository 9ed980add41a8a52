/*
 * Checks that OverlaySBSDKConsumer hands each contact first to its contact callback and then to
 * the next consumer in the chain. It also checks that a window registration reported by another
 * application through SBSDKConnector reaches the registration callback, and that after Reset
 * contacts still pass down the chain but no longer reach the callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LorlaLia;
using SMARTInkBase.SBSDK;
using SMARTInkSBSDKConnector;
using Xunit;

namespace LorlaLia.Tests
{
  public class OverlaySBSDKConsumerTests
  {
    /// <summary>
    /// Stands where the acetate's consumer is: the next in the chain.
    /// </summary>
    class RecordingConsumer : SBSDKConsumer
    {
      /// <summary>
      /// Contact ids in the order they arrived, to show which contacts were passed on down the
      /// chain.
      /// </summary>
      public readonly List<int> Contacts = new List<int>();

      public RecordingConsumer() : base(null) { }

      public override void OnContactDown(int hWnd, int contactId, Point pt, Size size)
      {
        Contacts.Add(contactId);
      }
    }

    [Fact]
    public void ContactsAndRegistrationChangesReachTheOverlayThenTheChain()
    {
      const int hWnd = 0x1234;
      var contacts = new List<Tuple<int, int, Point>>();
      var registrations = new List<Tuple<int, bool>>();
      var acetateConsumer = new RecordingConsumer();
      // as SMARTDefaultOverlay.Init and CreateAcetate chain it
      var consumer = new OverlaySBSDKConsumer(null, new IntPtr(hWnd),
        (w, id, pt) => contacts.Add(Tuple.Create(w, id, pt)), (w, attached) => registrations.Add(Tuple.Create(w, attached)));
      consumer.NextConsumerInChain = acetateConsumer;

      consumer.OnContactDown(hWnd, 7, new Point(10, 20), new Size(1, 1));
      Assert.Equal(new[] { Tuple.Create(hWnd, 7, new Point(10, 20)) }, contacts);
      Assert.Equal(new[] { 7 }, acetateConsumer.Contacts);

      var connector = new SBSDKConnector();
      connector.RegisterWindow(consumer, hWnd, true);
      connector.WindowRegisteredByOtherApplication(hWnd, true);
      Assert.Equal(new[] { Tuple.Create(hWnd, true) }, registrations);

      consumer.Reset();
      consumer.OnContactDown(hWnd, 8, new Point(30, 40), new Size(1, 1));
      // Still only contact 7: after Reset the callback no longer sees contacts, yet contact 8
      // reaches the chain.
      Assert.Single(contacts);
      Assert.Equal(new[] { 7, 8 }, acetateConsumer.Contacts);
    }
  }
}
