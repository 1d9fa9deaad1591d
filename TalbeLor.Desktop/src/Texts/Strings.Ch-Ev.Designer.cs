namespace TalbeLor.Desktop.Texts {
    public partial class Strings {
        
        public static string CheckForUpdates {
            get {
                return ResourceManager.GetString("CheckForUpdates", resourceCulture);
            }
        }
        
        public static string CheckingForUpdates {
            get {
                return ResourceManager.GetString("CheckingForUpdates", resourceCulture);
            }
        }
        
        public static string CheckingThisAlbum {
            get {
                return ResourceManager.GetString("CheckingThisAlbum", resourceCulture);
            }
        }
        
        public static string CheckingYourLicense {
            get {
                return ResourceManager.GetString("CheckingYourLicense", resourceCulture);
            }
        }
        
        public static string CheckTheCoverSizeMmAndDPI {
            get {
                return ResourceManager.GetString("CheckTheCoverSizeMmAndDPI", resourceCulture);
            }
        }
        
        public static string CheckThePageSize501000MmAndDPI721200 {
            get {
                return ResourceManager.GetString("CheckThePageSize501000MmAndDPI721200", resourceCulture);
            }
        }
        
        public static string CheckThePhotoZone {
            get {
                return ResourceManager.GetString("CheckThePhotoZone", resourceCulture);
            }
        }
        
        public static string ChooseABackgroundPhoto {
            get {
                return ResourceManager.GetString("ChooseABackgroundPhoto", resourceCulture);
            }
        }
        
        public static string ChooseAColour {
            get {
                return ResourceManager.GetString("ChooseAColour", resourceCulture);
            }
        }
        
        public static string ChooseAFolderForTheAlbum {
            get {
                return ResourceManager.GetString("ChooseAFolderForTheAlbum", resourceCulture);
            }
        }
        
        public static string ChooseAFolderForThisAlbum {
            get {
                return ResourceManager.GetString("ChooseAFolderForThisAlbum", resourceCulture);
            }
        }
        
        public static string ChooseAFolderWithThePhotosForTheARTAlbum {
            get {
                return ResourceManager.GetString("ChooseAFolderWithThePhotosForTheARTAlbum", resourceCulture);
            }
        }
        
        public static string ChooseAFolderWithThePhotosToBuildTheAlbum {
            get {
                return ResourceManager.GetString("ChooseAFolderWithThePhotosToBuildTheAlbum", resourceCulture);
            }
        }
        
        public static string ChooseAnElementAPNGWithTransparency {
            get {
                return ResourceManager.GetString("ChooseAnElementAPNGWithTransparency", resourceCulture);
            }
        }
        
        public static string ChooseAnother {
            get {
                return ResourceManager.GetString("ChooseAnother", resourceCulture);
            }
        }
        
        public static string ChooseAValidPhotoSourceFolderPasteThePathOr {
            get {
                return ResourceManager.GetString("ChooseAValidPhotoSourceFolderPasteThePathOr", resourceCulture);
            }
        }
        
        public static string ChoosePhoto {
            get {
                return ResourceManager.GetString("ChoosePhoto", resourceCulture);
            }
        }
        
        public static string ChoosePsd {
            get {
                return ResourceManager.GetString("ChoosePsd", resourceCulture);
            }
        }
        
        public static string ChooseTheFolderForTheExportedFiles {
            get {
                return ResourceManager.GetString("ChooseTheFolderForTheExportedFiles", resourceCulture);
            }
        }
        
        public static string ChooseTheFolderForTheSocialMediaPictures {
            get {
                return ResourceManager.GetString("ChooseTheFolderForTheSocialMediaPictures", resourceCulture);
            }
        }
        
        public static string ChooseTheFolderWithTheSourcePhotos {
            get {
                return ResourceManager.GetString("ChooseTheFolderWithTheSourcePhotos", resourceCulture);
            }
        }
        
        public static string ChooseTheNewImageAPNGWithTransparency {
            get {
                return ResourceManager.GetString("ChooseTheNewImageAPNGWithTransparency", resourceCulture);
            }
        }
        
        public static string ChooseYourLabsAlbumTemplate {
            get {
                return ResourceManager.GetString("ChooseYourLabsAlbumTemplate", resourceCulture);
            }
        }
        
        public static string Chronological {
            get {
                return ResourceManager.GetString("Chronological", resourceCulture);
            }
        }
        
        public static string ChronologicalHelp {
            get {
                return ResourceManager.GetString("ChronologicalHelp", resourceCulture);
            }
        }
        
        public static string Circle {
            get {
                return ResourceManager.GetString("Circle", resourceCulture);
            }
        }
        
        public static string CircleMask {
            get {
                return ResourceManager.GetString("CircleMask", resourceCulture);
            }
        }
        
        public static string CleanWhitePages {
            get {
                return ResourceManager.GetString("CleanWhitePages", resourceCulture);
            }
        }
        
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        public static string ClearCropBorderCornersEffectsAndMaskOnThe {
            get {
                return ResourceManager.GetString("ClearCropBorderCornersEffectsAndMaskOnThe", resourceCulture);
            }
        }
        
        public static string ClearFilters {
            get {
                return ResourceManager.GetString("ClearFilters", resourceCulture);
            }
        }
        
        public static string ClearTheFrame {
            get {
                return ResourceManager.GetString("ClearTheFrame", resourceCulture);
            }
        }
        
        public static string ClickALayoutToUseItMarksAFavouriteShownFirst {
            get {
                return ResourceManager.GetString("ClickALayoutToUseItMarksAFavouriteShownFirst", resourceCulture);
            }
        }
        
        public static string ClickAPhotoATextOrAShapeOnTheCollageIts {
            get {
                return ResourceManager.GetString("ClickAPhotoATextOrAShapeOnTheCollageIts", resourceCulture);
            }
        }
        
        public static string ClickARequestToSeeItsPhotosOnTheCollage {
            get {
                return ResourceManager.GetString("ClickARequestToSeeItsPhotosOnTheCollage", resourceCulture);
            }
        }
        
        public static string ClickOneToSelectItDragToMoveAnImageResizesBy {
            get {
                return ResourceManager.GetString("ClickOneToSelectItDragToMoveAnImageResizesBy", resourceCulture);
            }
        }
        
        public static string ClickTheOnThePhotosYouWantInTheAlbumOrSelect {
            get {
                return ResourceManager.GetString("ClickTheOnThePhotosYouWantInTheAlbumOrSelect", resourceCulture);
            }
        }
        
        public static string ClickToChooseAPhoto {
            get {
                return ResourceManager.GetString("ClickToChooseAPhoto", resourceCulture);
            }
        }
        
        public static string ClickToChooseTheColour {
            get {
                return ResourceManager.GetString("ClickToChooseTheColour", resourceCulture);
            }
        }
        
        public static string ClickToEditTheGradient {
            get {
                return ResourceManager.GetString("ClickToEditTheGradient", resourceCulture);
            }
        }
        
        public static string ClickToFoldOrUnfold {
            get {
                return ResourceManager.GetString("ClickToFoldOrUnfold", resourceCulture);
            }
        }
        
        public static string ClickToPutYourStudioSNameOnThisCopyItIsAlso {
            get {
                return ResourceManager.GetString("ClickToPutYourStudioSNameOnThisCopyItIsAlso", resourceCulture);
            }
        }
        
        public static string ClickToSaveNowOrChangeAutoSave {
            get {
                return ResourceManager.GetString("ClickToSaveNowOrChangeAutoSave", resourceCulture);
            }
        }
        
        public static string ClickToSeeThePresentation {
            get {
                return ResourceManager.GetString("ClickToSeeThePresentation", resourceCulture);
            }
        }
        
        public static string ClientApprovalSendTheAlbumForReviewFollowIts {
            get {
                return ResourceManager.GetString("ClientApprovalSendTheAlbumForReviewFollowIts", resourceCulture);
            }
        }
        
        public static string ClientEmail {
            get {
                return ResourceManager.GetString("ClientEmail", resourceCulture);
            }
        }
        
        public static string CLIENTFEEDBACK {
            get {
                return ResourceManager.GetString("CLIENTFEEDBACK", resourceCulture);
            }
        }
        
        public static string ClientName {
            get {
                return ResourceManager.GetString("ClientName", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string CloseTheOpenWindowThenOpenTheDesignAgain {
            get {
                return ResourceManager.GetString("CloseTheOpenWindowThenOpenTheDesignAgain", resourceCulture);
            }
        }
        
        public static string ClosingTheReview {
            get {
                return ResourceManager.GetString("ClosingTheReview", resourceCulture);
            }
        }
        
        public static string CodeCaption {
            get {
                return ResourceManager.GetString("CodeCaption", resourceCulture);
            }
        }
        
        public static string Collage {
            get {
                return ResourceManager.GetString("Collage", resourceCulture);
            }
        }
        
        public static string Collage2 {
            get {
                return ResourceManager.GetString("Collage2", resourceCulture);
            }
        }
        
        public static string CollageAndItsPhotoPlacementsWillBeRemovedThe {
            get {
                return ResourceManager.GetString("CollageAndItsPhotoPlacementsWillBeRemovedThe", resourceCulture);
            }
        }
        
        public static string CollageCaption {
            get {
                return ResourceManager.GetString("CollageCaption", resourceCulture);
            }
        }
        
        public static string CollageClickToMakeItTheCurrentCollageDouble {
            get {
                return ResourceManager.GetString("CollageClickToMakeItTheCurrentCollageDouble", resourceCulture);
            }
        }
        
        public static string CollageCountOne {
            get {
                return ResourceManager.GetString("CollageCountOne", resourceCulture);
            }
        }
        
        public static string CollageCountOther {
            get {
                return ResourceManager.GetString("CollageCountOther", resourceCulture);
            }
        }
        
        public static string CollageEmptied {
            get {
                return ResourceManager.GetString("CollageEmptied", resourceCulture);
            }
        }
        
        public static string CollageForSocialMedia {
            get {
                return ResourceManager.GetString("CollageForSocialMedia", resourceCulture);
            }
        }
        
        public static string CollageHasPhotosDesignHasFrames {
            get {
                return ResourceManager.GetString("CollageHasPhotosDesignHasFrames", resourceCulture);
            }
        }
        
        public static string CollageIsEmpty {
            get {
                return ResourceManager.GetString("CollageIsEmpty", resourceCulture);
            }
        }
        
        public static string CollageOf {
            get {
                return ResourceManager.GetString("CollageOf", resourceCulture);
            }
        }
        
        public static string Collages {
            get {
                return ResourceManager.GetString("Collages", resourceCulture);
            }
        }
        
        public static string Collages2 {
            get {
                return ResourceManager.GetString("Collages2", resourceCulture);
            }
        }
        
        public static string Collages3 {
            get {
                return ResourceManager.GetString("Collages3", resourceCulture);
            }
        }
        
        public static string CollagesAreReplaced {
            get {
                return ResourceManager.GetString("CollagesAreReplaced", resourceCulture);
            }
        }
        
        public static string CollagesOpenFastestThePhotosLookSoftOnScreen {
            get {
                return ResourceManager.GetString("CollagesOpenFastestThePhotosLookSoftOnScreen", resourceCulture);
            }
        }
        
        public static string CollagesPerRowSlideLeftForLargerRightToFit {
            get {
                return ResourceManager.GetString("CollagesPerRowSlideLeftForLargerRightToFit", resourceCulture);
            }
        }
        
        public static string CollageStrip {
            get {
                return ResourceManager.GetString("CollageStrip", resourceCulture);
            }
        }
        
        public static string CollapsedTag {
            get {
                return ResourceManager.GetString("CollapsedTag", resourceCulture);
            }
        }
        
        public static string CollectionTheGroupInTheGalleryAndThePicker {
            get {
                return ResourceManager.GetString("CollectionTheGroupInTheGalleryAndThePicker", resourceCulture);
            }
        }
        
        public static string Color {
            get {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }
        
        public static string ColorGradient {
            get {
                return ResourceManager.GetString("ColorGradient", resourceCulture);
            }
        }
        
        public static string Colour1 {
            get {
                return ResourceManager.GetString("Colour1", resourceCulture);
            }
        }
        
        public static string Colour2 {
            get {
                return ResourceManager.GetString("Colour2", resourceCulture);
            }
        }
        
        public static string ColourHex {
            get {
                return ResourceManager.GetString("ColourHex", resourceCulture);
            }
        }
        
        public static string COLOURSPACE {
            get {
                return ResourceManager.GetString("COLOURSPACE", resourceCulture);
            }
        }
        
        public static string ComingSoon {
            get {
                return ResourceManager.GetString("ComingSoon", resourceCulture);
            }
        }
        
        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }
        
        public static string ConnectToTheInternet {
            get {
                return ResourceManager.GetString("ConnectToTheInternet", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string Contrast {
            get {
                return ResourceManager.GetString("Contrast", resourceCulture);
            }
        }
        
        public static string Copied {
            get {
                return ResourceManager.GetString("Copied", resourceCulture);
            }
        }
        
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string CopyHere {
            get {
                return ResourceManager.GetString("CopyHere", resourceCulture);
            }
        }
        
        public static string Corner {
            get {
                return ResourceManager.GetString("Corner", resourceCulture);
            }
        }
        
        public static string CornerRadiusPt {
            get {
                return ResourceManager.GetString("CornerRadiusPt", resourceCulture);
            }
        }
        
        public static string CornersMm {
            get {
                return ResourceManager.GetString("CornersMm", resourceCulture);
            }
        }
        
        public static string CouldNotCreateTheAlbum {
            get {
                return ResourceManager.GetString("CouldNotCreateTheAlbum", resourceCulture);
            }
        }
        
        public static string CouldNotReadFile {
            get {
                return ResourceManager.GetString("CouldNotReadFile", resourceCulture);
            }
        }
        
        public static string CouldNotReadTheFolder {
            get {
                return ResourceManager.GetString("CouldNotReadTheFolder", resourceCulture);
            }
        }
        
        public static string CouldNotSaveTheAlbum {
            get {
                return ResourceManager.GetString("CouldNotSaveTheAlbum", resourceCulture);
            }
        }
        
        public static string CouldnTCheckForUpdates {
            get {
                return ResourceManager.GetString("CouldnTCheckForUpdates", resourceCulture);
            }
        }
        
        public static string CouldnTDeactivate {
            get {
                return ResourceManager.GetString("CouldnTDeactivate", resourceCulture);
            }
        }
        
        public static string CouldnTFetchTheStatus {
            get {
                return ResourceManager.GetString("CouldnTFetchTheStatus", resourceCulture);
            }
        }
        
        public static string CouldnTSendTheCode {
            get {
                return ResourceManager.GetString("CouldnTSendTheCode", resourceCulture);
            }
        }
        
        public static string Cover {
            get {
                return ResourceManager.GetString("Cover", resourceCulture);
            }
        }
        
        public static string Cover2 {
            get {
                return ResourceManager.GetString("Cover2", resourceCulture);
            }
        }
        
        public static string CoverExported {
            get {
                return ResourceManager.GetString("CoverExported", resourceCulture);
            }
        }
        
        public static string CoverExported2 {
            get {
                return ResourceManager.GetString("CoverExported2", resourceCulture);
            }
        }
        
        public static string CoverSafeFrame {
            get {
                return ResourceManager.GetString("CoverSafeFrame", resourceCulture);
            }
        }
        
        public static string CoverSpec {
            get {
                return ResourceManager.GetString("CoverSpec", resourceCulture);
            }
        }
        
        public static string COVERTEMPLATEFROMPSD {
            get {
                return ResourceManager.GetString("COVERTEMPLATEFROMPSD", resourceCulture);
            }
        }
        
        public static string CoverText {
            get {
                return ResourceManager.GetString("CoverText", resourceCulture);
            }
        }
        
        public static string CreateAlbum {
            get {
                return ResourceManager.GetString("CreateAlbum", resourceCulture);
            }
        }
        
        public static string CreateAlbumFromSelection {
            get {
                return ResourceManager.GetString("CreateAlbumFromSelection", resourceCulture);
            }
        }
        
        public static string CreateAlbumFromSelection2 {
            get {
                return ResourceManager.GetString("CreateAlbumFromSelection2", resourceCulture);
            }
        }
        
        public static string CreateCover {
            get {
                return ResourceManager.GetString("CreateCover", resourceCulture);
            }
        }
        
        public static string CreateTheAlbum {
            get {
                return ResourceManager.GetString("CreateTheAlbum", resourceCulture);
            }
        }
        
        public static string CreateTheAlbumCoverFromTheLabSPSDTemplate {
            get {
                return ResourceManager.GetString("CreateTheAlbumCoverFromTheLabSPSDTemplate", resourceCulture);
            }
        }
        
        public static string Current {
            get {
                return ResourceManager.GetString("Current", resourceCulture);
            }
        }
        
        public static string CurrentSpreadOnly {
            get {
                return ResourceManager.GetString("CurrentSpreadOnly", resourceCulture);
            }
        }
        
        public static string CurrentSpreadOnly2 {
            get {
                return ResourceManager.GetString("CurrentSpreadOnly2", resourceCulture);
            }
        }
        
        public static string CustomAlbumSize {
            get {
                return ResourceManager.GetString("CustomAlbumSize", resourceCulture);
            }
        }
        
        public static string CustomCard {
            get {
                return ResourceManager.GetString("CustomCard", resourceCulture);
            }
        }
        
        public static string CustomCardTip {
            get {
                return ResourceManager.GetString("CustomCardTip", resourceCulture);
            }
        }
        
        public static string CustomSummary {
            get {
                return ResourceManager.GetString("CustomSummary", resourceCulture);
            }
        }
        
        public static string CutTheCollageHereThePhotosAfterThisPoint {
            get {
                return ResourceManager.GetString("CutTheCollageHereThePhotosAfterThisPoint", resourceCulture);
            }
        }
        
        public static string CutTheShapeOUTOfThePhotoInsteadOfKeepingIt {
            get {
                return ResourceManager.GetString("CutTheShapeOUTOfThePhotoInsteadOfKeepingIt", resourceCulture);
            }
        }
        
        public static string DarkGrayPremium {
            get {
                return ResourceManager.GetString("DarkGrayPremium", resourceCulture);
            }
        }
        
        public static string Deactivate {
            get {
                return ResourceManager.GetString("Deactivate", resourceCulture);
            }
        }
        
        public static string DeactivateThisComputer {
            get {
                return ResourceManager.GetString("DeactivateThisComputer", resourceCulture);
            }
        }
        
        public static string DeactivateThisComputer2 {
            get {
                return ResourceManager.GetString("DeactivateThisComputer2", resourceCulture);
            }
        }
        
        public static string DefineYourOwnAlbumFormatAndStartDesigning {
            get {
                return ResourceManager.GetString("DefineYourOwnAlbumFormatAndStartDesigning", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteCollage {
            get {
                return ResourceManager.GetString("DeleteCollage", resourceCulture);
            }
        }
        
        public static string DeleteElement {
            get {
                return ResourceManager.GetString("DeleteElement", resourceCulture);
            }
        }
        
        public static string DeleteFrame {
            get {
                return ResourceManager.GetString("DeleteFrame", resourceCulture);
            }
        }
        
        public static string DeleteTemplate {
            get {
                return ResourceManager.GetString("DeleteTemplate", resourceCulture);
            }
        }
        
        public static string DeleteText {
            get {
                return ResourceManager.GetString("DeleteText", resourceCulture);
            }
        }
        
        public static string DeleteTheSelectedFramesDelete {
            get {
                return ResourceManager.GetString("DeleteTheSelectedFramesDelete", resourceCulture);
            }
        }
        
        public static string DeleteThisCollage {
            get {
                return ResourceManager.GetString("DeleteThisCollage", resourceCulture);
            }
        }
        
        public static string DeleteThisCollage2 {
            get {
                return ResourceManager.GetString("DeleteThisCollage2", resourceCulture);
            }
        }
        
        public static string DeleteThisTemplate {
            get {
                return ResourceManager.GetString("DeleteThisTemplate", resourceCulture);
            }
        }
        
        public static string DeleteThisTemplate2 {
            get {
                return ResourceManager.GetString("DeleteThisTemplate2", resourceCulture);
            }
        }
        
        public static string DescriptionOneOrTwoSentencesShownOnTheCard {
            get {
                return ResourceManager.GetString("DescriptionOneOrTwoSentencesShownOnTheCard", resourceCulture);
            }
        }
        
        public static string Design {
            get {
                return ResourceManager.GetString("Design", resourceCulture);
            }
        }
        
        public static string DesignCountOne {
            get {
                return ResourceManager.GetString("DesignCountOne", resourceCulture);
            }
        }
        
        public static string DesignCountOther {
            get {
                return ResourceManager.GetString("DesignCountOther", resourceCulture);
            }
        }
        
        public static string DesignNoun {
            get {
                return ResourceManager.GetString("DesignNoun", resourceCulture);
            }
        }
        
        public static string DesignsForOneCollageTheyJoinYourTemplates {
            get {
                return ResourceManager.GetString("DesignsForOneCollageTheyJoinYourTemplates", resourceCulture);
            }
        }
        
        public static string DesignsNoun {
            get {
                return ResourceManager.GetString("DesignsNoun", resourceCulture);
            }
        }
        
        public static string Device {
            get {
                return ResourceManager.GetString("Device", resourceCulture);
            }
        }
        
        public static string Diamond {
            get {
                return ResourceManager.GetString("Diamond", resourceCulture);
            }
        }
        
        public static string DiamondMask {
            get {
                return ResourceManager.GetString("DiamondMask", resourceCulture);
            }
        }
        
        public static string DIMENSIONS {
            get {
                return ResourceManager.GetString("DIMENSIONS", resourceCulture);
            }
        }
        
        public static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        public static string DistancePt {
            get {
                return ResourceManager.GetString("DistancePt", resourceCulture);
            }
        }
        
        public static string DistributeHorizontally {
            get {
                return ResourceManager.GetString("DistributeHorizontally", resourceCulture);
            }
        }
        
        public static string DistributeVertically {
            get {
                return ResourceManager.GetString("DistributeVertically", resourceCulture);
            }
        }
        
        public static string Dock {
            get {
                return ResourceManager.GetString("Dock", resourceCulture);
            }
        }
        
        public static string DominantColor {
            get {
                return ResourceManager.GetString("DominantColor", resourceCulture);
            }
        }
        
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        public static string DonTSave {
            get {
                return ResourceManager.GetString("DonTSave", resourceCulture);
            }
        }
        
        public static string DonTTellMeAboutNewDesigns {
            get {
                return ResourceManager.GetString("DonTTellMeAboutNewDesigns", resourceCulture);
            }
        }
        
        public static string DoubleClickAPhotoToReframeItOrAltDrag {
            get {
                return ResourceManager.GetString("DoubleClickAPhotoToReframeItOrAltDrag", resourceCulture);
            }
        }
        
        public static string DoubleClickAPhotoToSeeItFullSizeMarksItFor {
            get {
                return ResourceManager.GetString("DoubleClickAPhotoToSeeItFullSizeMarksItFor", resourceCulture);
            }
        }
        
        public static string DoubleClickATextToType {
            get {
                return ResourceManager.GetString("DoubleClickATextToType", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        public static string DownloadQuit {
            get {
                return ResourceManager.GetString("DownloadQuit", resourceCulture);
            }
        }
        
        public static string DPI {
            get {
                return ResourceManager.GetString("DPI", resourceCulture);
            }
        }
        
        public static string DpiSuffix {
            get {
                return ResourceManager.GetString("DpiSuffix", resourceCulture);
            }
        }
        
        public static string DpiTip {
            get {
                return ResourceManager.GetString("DpiTip", resourceCulture);
            }
        }
        
        public static string DragAPhotoToMoveItsFramePullAHandleToResize {
            get {
                return ResourceManager.GetString("DragAPhotoToMoveItsFramePullAHandleToResize", resourceCulture);
            }
        }
        
        public static string DragLeftOrRightToChangeThisCorner {
            get {
                return ResourceManager.GetString("DragLeftOrRightToChangeThisCorner", resourceCulture);
            }
        }
        
        public static string DragPhotosOntoTheCollageFirstThenLayouts {
            get {
                return ResourceManager.GetString("DragPhotosOntoTheCollageFirstThenLayouts", resourceCulture);
            }
        }
        
        public static string DragThePhotoToMoveItScrollToZoomDoubleClick {
            get {
                return ResourceManager.GetString("DragThePhotoToMoveItScrollToZoomDoubleClick", resourceCulture);
            }
        }
        
        public static string DragTheTextOnTheCollageToMoveItDoubleClickIt {
            get {
                return ResourceManager.GetString("DragTheTextOnTheCollageToMoveItDoubleClickIt", resourceCulture);
            }
        }
        
        public static string DragTheYellowFrameToChooseWhatShowsInThe {
            get {
                return ResourceManager.GetString("DragTheYellowFrameToChooseWhatShowsInThe", resourceCulture);
            }
        }
        
        public static string DragToMoveHandlesResizeDoubleClickAPhotoTo {
            get {
                return ResourceManager.GetString("DragToMoveHandlesResizeDoubleClickAPhotoTo", resourceCulture);
            }
        }
        
        public static string DragToMovePhotosBetweenTheseTwoCollages {
            get {
                return ResourceManager.GetString("DragToMovePhotosBetweenTheseTwoCollages", resourceCulture);
            }
        }
        
        public static string DragUpOrDownToMoveItInTheStack {
            get {
                return ResourceManager.GetString("DragUpOrDownToMoveItInTheStack", resourceCulture);
            }
        }
        
        public static string DropPhoto {
            get {
                return ResourceManager.GetString("DropPhoto", resourceCulture);
            }
        }
        
        public static string DropShadow {
            get {
                return ResourceManager.GetString("DropShadow", resourceCulture);
            }
        }
        
        public static string Duplicate {
            get {
                return ResourceManager.GetString("Duplicate", resourceCulture);
            }
        }
        
        public static string DuplicateHere {
            get {
                return ResourceManager.GetString("DuplicateHere", resourceCulture);
            }
        }
        
        public static string DuplicateThisCollage {
            get {
                return ResourceManager.GetString("DuplicateThisCollage", resourceCulture);
            }
        }
        
        public static string EachCollageTakesItsPhotosMainColor {
            get {
                return ResourceManager.GetString("EachCollageTakesItsPhotosMainColor", resourceCulture);
            }
        }
        
        public static string EachPhotoSOriginalFileNameInItsCornerOnThe {
            get {
                return ResourceManager.GetString("EachPhotoSOriginalFileNameInItsCornerOnThe", resourceCulture);
            }
        }
        
        public static string EachPhotoStaysInItsPlaceThePageStillReadsIn {
            get {
                return ResourceManager.GetString("EachPhotoStaysInItsPlaceThePageStillReadsIn", resourceCulture);
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string EditCaption {
            get {
                return ResourceManager.GetString("EditCaption", resourceCulture);
            }
        }
        
        public static string EditCover {
            get {
                return ResourceManager.GetString("EditCover", resourceCulture);
            }
        }
        
        public static string EditedPhotoCountOne {
            get {
                return ResourceManager.GetString("EditedPhotoCountOne", resourceCulture);
            }
        }
        
        public static string EditedPhotoCountOther {
            get {
                return ResourceManager.GetString("EditedPhotoCountOther", resourceCulture);
            }
        }
        
        public static string EditTheCover {
            get {
                return ResourceManager.GetString("EditTheCover", resourceCulture);
            }
        }
        
        public static string EditThisCollage {
            get {
                return ResourceManager.GetString("EditThisCollage", resourceCulture);
            }
        }
        
        public static string EditThisCollageByHandMoveResizeAndReframeIts {
            get {
                return ResourceManager.GetString("EditThisCollageByHandMoveResizeAndReframeIts", resourceCulture);
            }
        }
        
        public static string EffectFade {
            get {
                return ResourceManager.GetString("EffectFade", resourceCulture);
            }
        }
        
        public static string EffectMask {
            get {
                return ResourceManager.GetString("EffectMask", resourceCulture);
            }
        }
        
        public static string EFFECTS {
            get {
                return ResourceManager.GetString("EFFECTS", resourceCulture);
            }
        }
        
        public static string EffectShadow {
            get {
                return ResourceManager.GetString("EffectShadow", resourceCulture);
            }
        }
        
        public static string EffectsNone {
            get {
                return ResourceManager.GetString("EffectsNone", resourceCulture);
            }
        }
        
        public static string EG1715212OrNunta15JpgDSC0042 {
            get {
                return ResourceManager.GetString("EG1715212OrNunta15JpgDSC0042", resourceCulture);
            }
        }
        
        public static string ElementHelp {
            get {
                return ResourceManager.GetString("ElementHelp", resourceCulture);
            }
        }
        
        public static string ELEMENTSONTOP {
            get {
                return ResourceManager.GetString("ELEMENTSONTOP", resourceCulture);
            }
        }
        
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        public static string EmailCaption {
            get {
                return ResourceManager.GetString("EmailCaption", resourceCulture);
            }
        }
        
        public static string EmptyCart {
            get {
                return ResourceManager.GetString("EmptyCart", resourceCulture);
            }
        }
        
        public static string EmptyFrame {
            get {
                return ResourceManager.GetString("EmptyFrame", resourceCulture);
            }
        }
        
        public static string EmptyFrames {
            get {
                return ResourceManager.GetString("EmptyFrames", resourceCulture);
            }
        }
        
        public static string EmptyFramesThePhotosGoBack {
            get {
                return ResourceManager.GetString("EmptyFramesThePhotosGoBack", resourceCulture);
            }
        }
        
        public static string EmptyIt {
            get {
                return ResourceManager.GetString("EmptyIt", resourceCulture);
            }
        }
        
        public static string EmptyPageDragPhotosHereFromTheGallery {
            get {
                return ResourceManager.GetString("EmptyPageDragPhotosHereFromTheGallery", resourceCulture);
            }
        }
        
        public static string EmptyText {
            get {
                return ResourceManager.GetString("EmptyText", resourceCulture);
            }
        }
        
        public static string EnterAValidClientEmail {
            get {
                return ResourceManager.GetString("EnterAValidClientEmail", resourceCulture);
            }
        }
        
        public static string EnterAValidEmail {
            get {
                return ResourceManager.GetString("EnterAValidEmail", resourceCulture);
            }
        }
        
        public static string EnterTheAlbumTitle {
            get {
                return ResourceManager.GetString("EnterTheAlbumTitle", resourceCulture);
            }
        }
        
        public static string EnterThePageWidthAndHeight {
            get {
                return ResourceManager.GetString("EnterThePageWidthAndHeight", resourceCulture);
            }
        }
        
        public static string EnterTheProofingAPIKey {
            get {
                return ResourceManager.GetString("EnterTheProofingAPIKey", resourceCulture);
            }
        }
        
        public static string EnterTheSixDigitCode {
            get {
                return ResourceManager.GetString("EnterTheSixDigitCode", resourceCulture);
            }
        }
        
        public static string EnterValidSpreadNumbersForTheRange {
            get {
                return ResourceManager.GetString("EnterValidSpreadNumbersForTheRange", resourceCulture);
            }
        }
        
        public static string EnterYourLicenseKey {
            get {
                return ResourceManager.GetString("EnterYourLicenseKey", resourceCulture);
            }
        }
        
        public static string EnterYourPhotographerEmailThatSWhereFeedback {
            get {
                return ResourceManager.GetString("EnterYourPhotographerEmailThatSWhereFeedback", resourceCulture);
            }
        }
        
        public static string EqualTidyCellsCropsThePhotosToFit {
            get {
                return ResourceManager.GetString("EqualTidyCellsCropsThePhotosToFit", resourceCulture);
            }
        }
        
        public static string Every1Minute {
            get {
                return ResourceManager.GetString("Every1Minute", resourceCulture);
            }
        }
        
        public static string EveryArrangementTheEngineHasForThesePhotosIs {
            get {
                return ResourceManager.GetString("EveryArrangementTheEngineHasForThesePhotosIs", resourceCulture);
            }
        }
        
        public static string EveryCollageOnScreenAsAGridClickOneToWorkOn {
            get {
                return ResourceManager.GetString("EveryCollageOnScreenAsAGridClickOneToWorkOn", resourceCulture);
            }
        }
    }
}
