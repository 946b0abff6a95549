using System.Collections.Generic;
using System.Reflection;

using FFmpeg.AutoGen;

using BBLogLibraryCore;

namespace VideoLibrary
{
    /// <summary>
    /// Ассоциативный массив из AVEffects.AVEffect - тип эффекта (звук/видео/музыка) в AVFilterName - имя фильтра (например AVFilters.enAVFilterName_GEQFilter )
    /// </summary>
    public class AVEffectToAVFilterName
    {
        /// <summary>
        /// Filters pool
        /// </summary>
        private AVFilters pAVFilters;
            
        /// <summary>
        /// Дерево соответствия, где тип видеоэффекта соответствует списку его имен фильтров<br>
        /// Строим такие списки когда загружаем через устройство вывода аудио и видео соответственно<br>
        /// Нужно для того чтобы устройство вывода знало как назвать обьекты и выполнить команды изменения<br>
        /// параметров фильтров
        /// </summary>
        private Dictionary<AVEffects.AVEffect, Dictionary<string, string> > dictAVEffectToAVFilterName = new Dictionary<AVEffects.AVEffect, Dictionary<string, string> >();
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pAVFilters">pool of filters</param>
        public AVEffectToAVFilterName(AVFilters pAVFilters)
        {
            using( new LogAuto(MethodInfo.GetCurrentMethod()) )
            {
                this.pAVFilters = pAVFilters;
            }
        }

        /// <summary>
        /// Assign new filters interface
        /// назначить новый пул фильтров
        /// </summary>
        /// <param name="pAVFilters">pool of filters</param>
        public void SetFilters(AVFilters pAVFilters)
        {
            using( new LogAuto(MethodInfo.GetCurrentMethod()) )
            {
                this.pAVFilters = pAVFilters;
            }
        }

        /// <summary>
        /// Внести информацию об типе эффекта и класса видеофильтра (например gblur это класс фильтра). ИМЯ ФИЛЬРА НЕ НУЖНО УКАЗЫВАТЬ<br>
        /// Add info about pAVEffect type and class of VideoFilter (gblur for exapmple). 
        /// FILTER NAME (like "f1="...") IS NOT NEEDED
        /// </summary>
        /// <param name="pAVEffect">class of effect</param>
        /// <param name="sClassName">effect class name ("gblur", for example)</param>
        public void AppendClassName(AVEffects.AVEffect pAVEffect, string sClassName)
        {
            // The inner map is created on first use, so one effect can collect several filter
            // classes.
            if( dictAVEffectToAVFilterName.ContainsKey(pAVEffect) == false )
            {
                dictAVEffectToAVFilterName[pAVEffect] = new Dictionary<string, string>();
            }

            // An empty string marks a class that has no instance name yet; SetInstanceName fills
            // only entries in this state.
            dictAVEffectToAVFilterName[pAVEffect][sClassName] = "";
        }

        /// <summary>
        /// Add filter instance name ('f1=gblur:sigma=2.5:steps=5'). Class name must be already known<br>
        /// Добавить имя экземпляра класса (например 'f1=gblur:sigma=2.5:steps=5}') Имя класса должно быть уже известно (AppendClassName должен быть уже вызван для класса
        /// </summary>
        /// <param name="sClassName">filter class name</param>
        /// <param name="sInstanceName">instance name ('f1=gblur:sigma=2.5:steps=5'</param>
        public bool SetInstanceName(string sClassName, string sInstanceName)
        {   
            bool bRes = false;
            foreach(KeyValuePair<AVEffects.AVEffect, Dictionary<string, string> > cAVEffect in dictAVEffectToAVFilterName)
            {
                foreach(KeyValuePair<string, string> cClass in cAVEffect.Value)
                {
                    // Only the first unnamed entry of the class is filled. Calling repeatedly with
                    // the same class name names successive entries across effects, and once every
                    // entry is named the call returns false.
                    if(cClass.Key == sClassName && cClass.Value.Length == 0)
                    { 
                        // write new name
                        cAVEffect.Value[cClass.Key] = sInstanceName;
                        bRes = true;
                        return bRes;
                    }
                }
            }

            return bRes;
        }

        /// <summary>
        /// Поиск фильтра по его типу [звук/видео]
        /// </summary>
        /// <param name="pAVEffect">[in]	тип эффекта</param>		
        /// <returns></returns>
        public Dictionary<string, string> FindEffect(AVEffects.AVEffect pAVEffect)
        {
            if( dictAVEffectToAVFilterName.ContainsKey(pAVEffect) == false )
            {
                // нет в ассоциативной матрице имен одного заданного типа эффекта
                return null;
            }

            return dictAVEffectToAVFilterName[pAVEffect];

        }

        /// <summary>
        /// Send CI command to every filter which supports command type
        /// Отослать команду CI всем фильтрам, которые поддерживают заданный тип команды
        /// </summary>
        /// <param name="sCommand">Command</param>
        /// <param name="sCommandParameter">Command argument</param>
        public unsafe bool SendCommand(string sCommand, string sCommandParameter)
        {
            using( new LogAuto(MethodInfo.GetCurrentMethod()) )
            {
                bool bRes = false;

                foreach(KeyValuePair<AVEffects.AVEffect, Dictionary<string, string>> pEffect in dictAVEffectToAVFilterName)
                {
                    // Every effect that supports the command receives it.
                    if(pEffect.Key.IsCommandSupported(sCommand) == true)
                    {
                        // Only the result from the last matching effect is returned. Earlier
                        // failures are overwritten, and with no match the result is false.
                        bRes = pEffect.Key.SendCommand(pAVFilters.FilterGraph, pEffect.Value, sCommand, sCommandParameter);
                    }
                }

                return bRes;
            }
        }
    }
}
