<%@ Page Title="Live Radio" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.LiveRadio" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Live Radio</h1>
</asp:Content>
