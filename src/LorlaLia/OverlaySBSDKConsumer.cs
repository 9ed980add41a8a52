/*
 * Connector consumer that passes contact-down and registration-change events to callbacks given by
 * its owner. Contacts also travel on down the consumer chain. Reset clears both callbacks, so
 * later events reach no callback while chain forwarding continues.
 */
namespace LorlaLia
{
  using System;
  using SMARTInkBase;
  using SMARTInkBase.SBSDK;
  using System.Windows;

  public class OverlaySBSDKConsumer : SBSDKConsumer
  {
    protected Action<int, int, Point> _contactDownHandler;
    protected Action<int, bool> _registrationChangeHandler;
    IntPtr _hWndAcetate;

    public OverlaySBSDKConsumer(SBSDKConsumer nextConsumerInChain, IntPtr hWndAcetate, Action<int, int, Point> contactDownHandler, Action<int, bool> registrationChangeHandler)
      :
      base(nextConsumerInChain)
    {
      _contactDownHandler = contactDownHandler;
      _registrationChangeHandler = registrationChangeHandler;
      _hWndAcetate = hWndAcetate;
    }

    public SBSDKConsumer NextConsumerInChain { get { return _nextInChain; } set { _nextInChain = value; } }

    public void Reset()
    {
      _contactDownHandler = null;
      _registrationChangeHandler = null;
    }

    /// <summary>
    /// The owner's callback runs before the contact is passed along the chain.
    /// </summary>
    public override void OnContactDown(int hWnd, int contactId, Point pt, Size size)
    {
      if (_contactDownHandler != null)
      {
        _contactDownHandler(hWnd, contactId, pt);
      }
      base.OnContactDown(hWnd, contactId, pt, size);
    }

    /// <summary>
    /// Registration updates go only to the callback and are not passed to the base.
    /// </summary>
    public override void WindowRegistrationUpdated(int hWnd, bool bWasAttached)
    {
      if (_registrationChangeHandler != null)
      {
        _registrationChangeHandler.Invoke(hWnd, bWasAttached);
      }
    }
  }
}
