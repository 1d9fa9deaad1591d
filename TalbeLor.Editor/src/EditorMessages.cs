/*
 * Turns an edit result into an optional title and body for a user-facing message. It picks strings
 * by the result's outcome and fills them with the result's counts. It returns null for a Done
 * result with no overflow and for any outcome not handled here.
 */
using System;
using System.Linq;
using TalbeLor.Core.Texts;

namespace TalbeLor.Editor {
    public static class EditorMessages {
        /// <summary>
        /// A non-null action replaces the default AddPhotos title only for crowding consent, too
        /// many photos and Done with overflow; the other outcomes always use fixed titles.
        /// </summary>
        public static (string Title, string Body)? Describe(EditResult result, string action = null) {
            switch (result.Outcome) {
                case EditOutcome.NeedsCrowdingConsent:
                    // The argument order differs between cases: CrowdingConsent takes Requested
                    // then Limit, while TooManyPhotos and NotEnoughDates take Limit then
                    // Requested, so the format placeholders must match each order.
                    return (action ?? EngineStrings.AddPhotos,
                            string.Format(EngineStrings.CrowdingConsent, result.Requested, result.Limit));
                case EditOutcome.TooManyPhotos:
                    return (action ?? EngineStrings.AddPhotos,
                            string.Format(EngineStrings.TooManyPhotosMessage, result.Limit, result.Requested));
                case EditOutcome.MockupFull:
                    // A Free of zero gives the "full" message with the frame count. Any other
                    // value gives the overflow message, where each count goes to
                    // EngineLanguage.Count with its one and other wording.
                    if (result.Free == 0) {
                        return (EngineStrings.ThisCollageIsFull,
                                string.Format(EngineStrings.MockupFullMessage, result.Frames, result.CollageNumber));
                    }
                    return (EngineStrings.TooManyPhotosForThisCollage,
                            string.Format(EngineStrings.MockupOverflowMessage,
                                          result.CollageNumber,
                                          EngineLanguage.Count(result.Free, EngineStrings.FreeFrameCountOne,
                                                               EngineStrings.FreeFrameCountOther),
                                          result.Requested,
                                          EngineLanguage.Count(result.Requested, EngineStrings.PhotoCountOne,
                                                               EngineStrings.PhotoCountOther)));
                case EditOutcome.MockupNoFrames:
                    return (EngineStrings.ThisPageHasNoFrames,
                            string.Format(EngineStrings.CollageOfTheMockUpIsAPageWithoutPhotoFrames, result.CollageNumber));
                case EditOutcome.OrientationClash:
                    return (EngineStrings.DifferentShapes, EngineStrings.ThatPhotoAndThatFrameHaveOpposite);
                case EditOutcome.NothingPlaced:
                    return (EngineStrings.NothingToArrange, EngineStrings.ThereAreNoPhotosPlacedInThisAlbumYet);
                case EditOutcome.NotEnoughDates:
                    return (EngineStrings.NotEnoughCaptureTimes,
                            string.Format(EngineStrings.NotEnoughDatesMessage, result.Limit, result.Requested));
                case EditOutcome.NoPauses:
                    return (EngineStrings.NoNaturalPausesFound, EngineStrings.NoPausesMessage);
                case EditOutcome.GroupingMismatch:
                    return (EngineStrings.CouldnTRearrange, EngineStrings.SomethingAboutThisAlbumSPhotoGroupingDidnT);
                case EditOutcome.Done:
                    // Only a positive Overflow produces a message for Done. Zero or a negative
                    // value falls through to break.
                    if (result.Overflow > 0) {
                        return (action ?? EngineStrings.AddPhotos,
                                string.Format(EngineStrings.PhotoSWereLeftOutThisCollageIsAtPhotosAsMany,
                                              result.Overflow, result.Limit));
                    }
                    break;
            }
            // Reached by Done without overflow and by any outcome the switch does not list, so
            // callers must handle null.
            return null;
        }
    }
}
