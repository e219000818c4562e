/*
 * ViewData dictionary that can be built with no arguments, using an empty metadata provider and
 * new model state, so filters can fill it through a collection initializer.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Primitives;
using MiviBex.Model;

namespace MiviBex.Common;

public class ViewDataDict:ViewDataDictionary
{
    public ViewDataDict():base(new EmptyModelMetadataProvider(), new ModelStateDictionary())
    {

    }

}
