/*
 * Parameterless void callbacks for when mail or a notice has been viewed.
 */
using UnityEngine;

public delegate void MailViewedCallback();

public delegate void NoticeViewedCallback();
