/*
 * Declares a fixed set of named icon kinds as a plain enum with no explicit values, no members
 * beyond the names and no behavior of its own.
 */
using System.Collections.Generic;

namespace FBStyleNew
{
    /// <summary>
    /// Each member takes its position as its implicit integer value, so Videos is 0 and Cog is 1.
    /// Inserting or reordering entries shifts the value of every later member, while appending
    /// after VolumeDown2 keeps existing values unchanged.
    /// </summary>
    public enum FBPackIconKind
    {
        Videos, Cog, DotsHorizontal, DotsVertical, Close, CloseDialog, CloseAlt, Close2,
        ChevronLeft, ChevronRight, ChevronTop, ChevronBottom, 
        Volume, Volume2, VolumeUp, VolumeDown, VolumeOff,
        Locked, Unlocked, ArrowLeft, ArrowRight, ArrowUpDown, ArrowLeftRight, ArrowRight2, 
        Play, Play2, Play3, Play4, Pause,
        Stop, Restart, Trash, Trash2, Trash3, SidebarMinimize, Edit2,
        Crown, Crown2, Crown3,
        Tiles, List, ContentCut, ContentCut2, ContentCut3, ContentCut4,
        InfoCircle, InfoCircle2, InfoCircle3, InfoRect,
        Pencil, Copy, Folder, Disk, Waveform, Backward5, Forward5, 
        YouTube, 
        Private, Public, Unlisted, GoogleDrive, OneDrive, ViewExternal, Dropbox,
        TickRound, TickRoundSolid, ExclamationCircle, 
        Calc, StopSign, Plus, Speaker, Check, Circle, Target, TargetSmall,Image,
        QuestionCircle, QuestionCircle2, QuestionCircle3,
        NoPhoto, Frame, Language,
        Clock, Clock2, Repeat,
        Edit, EmptyBox, MoveUp, SocialSharing, VideoCall, GIF,
        Warning, Stars, ClosedCaptioning,
        Undo, Redo, Bolt, NoEffect,
        Sticker, MagicLine, Film,
        Microphone, 
        CloseOverlay, Cog2, LicenseKey, Pencil2, ViewExternal2, Display, Repeat2,
        WifiOff, Hide,
        TablerBlur, More, Crown4, Cog3,
        Refresh, Crop, Equalizer, CloseCircle,
        PlayRect,Fullscreen,Save, Clock3, Subtitle,
        Menu, AddProperties, Folder2, VideoPlayer, PCMonitor, Globe, WrenchTool, Crop2, QueryOuterJoinLeft,
        WCircle, Speed, Subtitle2, Drag,
        RotateLeft, RotateRight,
        FlipHorizontal, FlipVertical,
        Locked2, Unlocked2,
        ImageCenter, FastBackward, FastForward,
        Trash4, Undo2, Redo2,
        FolderCheck, Backward, Forward, Refresh2, VolumeDown2
    }
}
